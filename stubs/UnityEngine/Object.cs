// Stand-in for the engine (UnityEngine): objects, components, the transform tree and behaviours,
// with only the members that the game's scripts call and that the example host needs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        string objectName = "";

        public virtual string name { get { return objectName; } set { objectName = value; } }

        public static implicit operator bool(Object o)
        {
            return o != null && !o.destroyed;
        }

        /// <summary>
        /// Empty body in this stub, unlike Unity, which keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Destruction happens at once here, while Unity delays it to the end of the current frame.
        /// A destroyed GameObject's children are not destroyed with it, unlike in Unity.
        /// </summary>
        public static void Destroy(Object obj)
        {
            GameObject go = obj as GameObject;
            if (go != null)
            {
                foreach (Component c in go.components) Loop.Destroyed(c);
                Loop.objects.Remove(go);
            }
            else if (obj is Component)
            {
                ((Component)obj).gameObject.components.Remove((Component)obj);
                Loop.Destroyed((Component)obj);
            }
            obj.destroyed = true;
        }

        /// <summary>Components of type on active objects; the array's element type is that type.</summary>
        public static Object[] FindObjectsOfType(Type type)
        {
            List<Component> found = Loop.objects.Where(o => o.activeInHierarchy)
                .SelectMany(o => o.components).Where(type.IsInstanceOfType).ToList();
            Array array = Array.CreateInstance(type, found.Count);
            for (int i = 0; i < found.Count; i++) array.SetValue(found[i], i);
            return (Object[])array;
        }
    }

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        public Transform transform;
        /// <summary>
        /// A plain writable field here, while in Unity it is a read-only property that only
        /// SetActive changes. Assigning it skips the Awake that SetActive(true) can trigger.
        /// </summary>
        public bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Loop.objects.Add(this);
        }

        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value) Loop.AwakeActive();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            // Unity runs Awake at once when a behaviour is added to an active object. Here it
            // waits for the next AwakeActive.
            if (component is MonoBehaviour) Loop.behaviours.Add((MonoBehaviour)(Component)component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return components.OfType<T>().FirstOrDefault();
        }

        /// <summary>The first active object with that name, in creation order.</summary>
        public static GameObject Find(string name)
        {
            // Unlike Unity, a '/' in the name is not read as a hierarchy path.
            return Loop.objects.FirstOrDefault(o => o.name == name && o.activeInHierarchy);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public Transform transform { get { return gameObject.transform; } }

        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal List<Transform> children = new List<Transform>();
        public Transform parent;
        public Vector3 localScale = new Vector3(1, 1, 1);

        public int childCount { get { return children.Count; } }

        public void SetParent(Transform newParent)
        {
            if (parent != null) parent.children.Remove(this);
            parent = newParent;
            if (parent != null) parent.children.Add(this);
        }

        /// <summary>A child by name, or a path of names split by '/'; inactive children too.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public IEnumerator GetEnumerator()
        {
            return children.ToList().GetEnumerator();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    /// <summary>A running routine: a stack of enumerators, and what its last yield waits for.</summary>
    public class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        int resumeFrame;
        float resumeTime;
        Coroutine waitFor;

        internal void Step()
        {
            while (!done)
            {
                if (Loop.frameCount < resumeFrame || Time.time < resumeTime || (waitFor != null && !waitFor.done)) return;
                waitFor = null;
                IEnumerator top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!moved)
                {
                    stack.Pop();
                    done = stack.Count == 0;
                    continue;
                }
                object current = top.Current;
                resumeFrame = 0;
                resumeTime = 0;
                if (current is IEnumerator) stack.Push((IEnumerator)current);
                else if (current is Coroutine) waitFor = (Coroutine)current;
                else if (current is WaitForSeconds) { resumeTime = Time.time + ((WaitForSeconds)current).seconds; return; }
                else { resumeFrame = Loop.frameCount + 1; return; }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine { owner = this };
            c.stack.Push(routine);
            Loop.coroutines.Add(c);
            c.Step();
            return c;
        }

        public Coroutine StartCoroutine(string methodName)
        {
            return StartCoroutine((IEnumerator)Loop.Method(GetType(), methodName).Invoke(this, null));
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in Loop.coroutines.Where(c => c.owner == this)) c.done = true;
        }
    }
}
