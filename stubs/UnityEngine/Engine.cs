// Stand-in for the engine (UnityEngine): the frame loop that a host drives, game time, screen,
// input, quitting, resources, saved preferences, logging, the camera and the value types.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The player loop: Awake once for every behaviour on an active object, then Start once before
    /// its first Update, Update every frame, then the coroutines. Messages are found by name.
    /// </summary>
    public static class Loop
    {
        internal static List<GameObject> objects = new List<GameObject>();
        internal static List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static List<Coroutine> coroutines = new List<Coroutine>();
        internal static HashSet<string> keys = new HashSet<string>();
        internal static int frameCount;
        static bool running;
        public static bool quitting;

        /// <summary>Forgets every object, as a new start of the app does.</summary>
        public static void Reset()
        {
            objects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            keys.Clear();
            frameCount = 0;
            running = quitting = false;
            Time.time = 0;
        }

        /// <summary>
        /// Only Awake, Start, Update, OnPreCull and coroutines are run here. Unity also sends
        /// OnEnable, LateUpdate and other messages, which no behaviour receives in this stub.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            running = true;
            frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            AwakeActive();
            foreach (MonoBehaviour b in Live())
            {
                if (!b.started && b.awoken && b.enabled && b.gameObject.activeInHierarchy)
                {
                    b.started = true;
                    Send(b, "Start");
                }
            }
            foreach (MonoBehaviour b in Live())
            {
                if (b.started && b.enabled && b.gameObject.activeInHierarchy) Send(b, "Update");
            }
            foreach (MonoBehaviour b in Live())
            {
                if (b.started && b.enabled && b.GetComponent<Camera>()) Send(b, "OnPreCull");
            }
            foreach (Coroutine c in coroutines.ToList()) c.Step();
            coroutines.RemoveAll(c => c.done);
            keys.Clear();
        }

        /// <summary>Ends the app: OnApplicationQuit to every behaviour, then OnDestroy.</summary>
        public static void Shutdown()
        {
            foreach (MonoBehaviour b in Live()) Send(b, "OnApplicationQuit");
            foreach (MonoBehaviour b in Live()) Send(b, "OnDestroy");
        }

        public static void PressKey(string name)
        {
            keys.Add(name);
        }

        internal static void AwakeActive()
        {
            if (!running) return;
            foreach (MonoBehaviour b in Live())
            {
                if (!b.awoken && b.gameObject.activeInHierarchy)
                {
                    b.awoken = true;
                    Send(b, "Awake");
                }
            }
        }

        internal static void Destroyed(Component c)
        {
            if (c is MonoBehaviour && ((MonoBehaviour)c).awoken) Send((MonoBehaviour)c, "OnDestroy");
            behaviours.Remove(c as MonoBehaviour);
        }

        static List<MonoBehaviour> Live()
        {
            return behaviours.Where(b => !b.destroyed).ToList();
        }

        internal static MethodInfo Method(Type type, string name)
        {
            return type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        }

        /// <summary>Calls a message if the behaviour has it; what it throws is logged.</summary>
        static void Send(MonoBehaviour b, string message)
        {
            MethodInfo m = Method(b.GetType(), message);
            if (m == null) return;
            try
            {
                object result = m.Invoke(b, null);
                if (result is System.Collections.IEnumerator) b.StartCoroutine((System.Collections.IEnumerator)result);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public static class Screen
    {
        public static int width { get; private set; }
        public static int height { get; private set; }
        public static int sleepTimeout;

        /// <summary>
        /// The fullscreen argument is ignored.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public static class Input
    {
        /// <summary>
        /// A key counts as held only from PressKey until the end of the next Frame, which clears
        /// the set. Unity reports a key as held for as long as it is physically down.
        /// </summary>
        public static bool GetKey(string name)
        {
            return Loop.keys.Contains(name);
        }
    }

    public static class Application
    {
        public static bool isEditor { get { return false; } }

        /// <summary>
        /// Unity closes the player here. This stub only sets the flag that ends the host's loop,
        /// and OnApplicationQuit comes later from Shutdown.
        /// </summary>
        public static void Quit()
        {
            Loop.quitting = true;
        }
    }

    public static class Resources
    {
        /// <summary>The art is not in the repo: a blank placeholder named after the path.</summary>
        public static T Load<T>(string path) where T : Object, new()
        {
            return new T { name = path };
        }
    }

    /// <summary>Saved values, kept in a small file so that they survive a restart.</summary>
    public static class PlayerPrefs
    {
        public static readonly string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "unity3d", "PlayerPrefs");

        static Dictionary<string, string> Read()
        {
            return File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Split('=')).ToDictionary(p => p[0], p => p[1]) : new Dictionary<string, string>();
        }

        public static bool HasKey(string key)
        {
            return Read().ContainsKey(key);
        }

        public static int GetInt(string key)
        {
            string value;
            return Read().TryGetValue(key, out value) ? int.Parse(value) : 0;
        }

        public static void SetInt(string key, int value)
        {
            Dictionary<string, string> values = Read();
            values[key] = value.ToString();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, values.Select(p => p.Key + "=" + p.Value));
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.Error.WriteLine(message);
        }

        public static void LogException(Exception exception)
        {
            Console.Error.WriteLine(exception);
        }
    }

    public class Camera : Behaviour
    {
        public Rect rect = new Rect(0, 0, 1, 1);

        /// <summary>
        /// Unity returns the first enabled camera tagged MainCamera. This stub has no tags and
        /// returns the first enabled camera on an active object, in creation order.
        /// </summary>
        public static Camera main
        {
            get { return Loop.objects.Where(o => o.activeInHierarchy).Select(o => o.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled); }
        }
    }

    /// <summary>Nothing is drawn here: the renderer is not part of the stand-in.</summary>
    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }

    public class Sprite : Object { }

    public class AudioClip : Object { }

    /// <summary>A device: playing only logs the clip's name.</summary>
    public class AudioSource : Behaviour
    {
        public void PlayOneShot(AudioClip clip)
        {
            Debug.Log("Sound: " + clip.name);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color black { get { return new Color(0, 0, 0, 1); } }

        public static bool operator ==(Color x, Color y)
        {
            return x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        }

        public static bool operator !=(Color x, Color y)
        {
            return !(x == y);
        }

        public override bool Equals(object other)
        {
            return other is Color && this == (Color)other;
        }

        public override int GetHashCode()
        {
            return r.GetHashCode() ^ g.GetHashCode() ^ b.GetHashCode() ^ a.GetHashCode();
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }
}
