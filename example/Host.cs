/*
 * Drives the game from text commands, one device per process. A background thread reads standard
 * input into a blocking queue, and the main loop takes at most one command per frame, prints what
 * the command returns, then advances the engine by one frame. When input ends and the queue is
 * drained, Application.Quit sets the quitting flag, the loop exits and Shutdown sends the closing
 * messages. Commands name objects by paths that Find resolves. Show prints every visible object
 * with the state a user would see.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// One device: builds the scene, runs the frame loop at about 30 frames a second, takes the user's
/// taps from standard input (one command a line) and prints the screen on `show`.
/// </summary>
public static class Host
{
    /// <summary>
    /// Game time advances by exactly this step in each Frame, however long the real sleep takes.
    /// </summary>
    public const float FrameSeconds = 1 / 30f;
    /// <summary>Real time slept after each frame; the game's time always moves one frame.</summary>
    public static int sleepMs = 33;

    public static void Main()
    {
        Scene.Build();
        // Hands lines from the reader thread to the main thread, so the frame loop never blocks
        // waiting for input.
        BlockingCollection<string> lines = new BlockingCollection<string>();
        Thread reader = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Add(line);
            // Marks the end of input. IsCompleted becomes true only once every queued line has
            // been taken, so all commands still run before the quit.
            lines.CompleteAdding();
        });
        reader.IsBackground = true;
        reader.Start();
        while (!Loop.quitting)
        {
            string line;
            // TryTake returns at once when nothing is queued, so frames keep running between
            // commands.
            if (lines.TryTake(out line)) Console.Write(Run(line));
            else if (lines.IsCompleted) Application.Quit();
            Frame();
        }
        // Runs after the loop exits: OnApplicationQuit goes to every behaviour, then OnDestroy.
        Loop.Shutdown();
    }

    public static void Frame()
    {
        Loop.Frame(FrameSeconds);
        Thread.Sleep(sleepMs);
    }

    /// <summary>Runs one command; returns what it prints.</summary>
    public static string Run(string line)
    {
        // The split limit of 3 keeps spaces in the last word. For example, "type RoomNumber hello
        // world" gives "type", "RoomNumber" and "hello world".
        string[] words = line.Trim().Split(new[] { ' ' }, 3);
        GameObject target = words.Length > 1 ? Find(words[1]) : null;
        float number = 0;
        // number stays 0 when the third word is missing or does not parse, so "pick Toggle" turns
        // a toggle off.
        if (words.Length > 2) float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        switch (words[0])
        {
            case "wait":
                // The word after "wait" is in seconds of game time. "wait 2" at time 1.0 runs
                // frames until time reaches 3.0, about 60 frames, each also sleeping sleepMs.
                float end = Time.time + float.Parse(words[1], CultureInfo.InvariantCulture);
                while (Time.time < end && !Loop.quitting) Frame();
                return "";
            case "show":
                return Show();
            case "key":
                Loop.PressKey(words[1]);
                return "";
            case "screen":
                Screen.SetResolution(int.Parse(words[1]), int.Parse(words[2]), false);
                return "";
            case "":
                return "";
        }
        // Every command below needs an active object at the given path.
        if (target == null) return "no such object: " + line + "\n";
        Button button = target.GetComponent<Button>();
        Dropdown dropdown = target.GetComponent<Dropdown>();
        switch (words[0])
        {
            case "click":
                // Uses the same test that Show prints as [button] against [button off].
                if (!button || !button.enabled || !button.interactable || !Visible(target)) return "cannot tap " + words[1] + "\n";
                // An exception from a listener is logged to standard error instead of ending the
                // frame loop.
                Safely(button.onClick.Invoke);
                return "";
            case "type":
                // Without a third word the field is cleared.
                target.GetComponent<InputField>().text = words.Length > 2 ? words[2] : "";
                return "";
            case "pick":
                // A toggle is on only when the number is exactly 1; any other value turns it off.
                if (target.GetComponent<Toggle>()) target.GetComponent<Toggle>().isOn = number == 1;
                if (!dropdown) return "";
                dropdown.value = (int)number;
                // Copies the picked option's text into the caption before the listeners run.
                dropdown.captionText.text = dropdown.options[dropdown.value].text;
                Safely(() => dropdown.onValueChanged.Invoke(dropdown.value));
                return "";
            case "scroll":
                // The number is the normalized position, where 1 is the top and 0 the bottom.
                target.GetComponent<ScrollRect>().verticalNormalizedPosition = number;
                return "";
        }
        return "unknown command: " + line + "\n";
    }

    /// <summary>A name found with GameObject.Find, then /child by name or /3 by index.</summary>
    public static GameObject Find(string path)
    {
        // Example: "CommentCanvas/AlertGameDialog/2/Button" finds the canvas by name, takes the
        // third child, then the child named Button. Only the first part has to be active; later
        // parts match inactive children too.
        string[] parts = path.Split('/');
        GameObject go = GameObject.Find(parts[0]);
        foreach (string part in parts.Skip(1))
        {
            if (go == null) return null;
            int index;
            // A part that parses as an integer is always read as an index, so a child whose name
            // is all digits cannot be reached by name. An index past the last child gives null.
            Transform child = int.TryParse(part, out index) ? (index < go.transform.childCount ? go.transform.GetChild(index) : null) : go.transform.Find(part);
            go = child == null ? null : child.gameObject;
        }
        return go;
    }

    /// <summary>Active, under at least one canvas, and every canvas above it enabled.</summary>
    public static bool Visible(GameObject go)
    {
        bool canvas = false;
        // Walks from the object up to its root. A disabled canvas at any level hides the object.
        for (Transform t = go.transform; t != null; t = t.parent)
        {
            Canvas c = t.GetComponent<Canvas>();
            if (c != null && !c.enabled) return false;
            canvas |= c != null;
        }
        return canvas && go.activeInHierarchy;
    }

    /// <summary>Every visible object, indented by depth, with its text, sprite and button state.</summary>
    public static string Show()
    {
        StringBuilder screen = new StringBuilder();
        // Only active objects' transforms are found, so the roots of inactive trees are not
        // printed at all.
        foreach (GameObject root in GameObject.FindObjectsOfType(typeof(Transform)).Cast<Transform>().Where(t => t.parent == null).Select(t => t.gameObject))
        {
            Print(root.transform, 0, screen);
        }
        return screen.ToString();
    }

    static void Print(Transform t, int depth, StringBuilder screen)
    {
        GameObject go = t.gameObject;
        // An inactive object hides its whole subtree, so recursion stops here. An active object
        // that is not visible is still walked, because its children may sit under a canvas of
        // their own.
        if (!go.activeSelf) return;
        if (Visible(go))
        {
            // Indents two spaces per level of depth, counted from the root even when ancestors
            // were not printed.
            screen.Append(new string(' ', depth * 2)).Append(go.name);
            Text text = go.GetComponent<Text>();
            TextMeshProUGUI tmp = go.GetComponent<TextMeshProUGUI>();
            Image image = go.GetComponent<Image>();
            Button button = go.GetComponent<Button>();
            InputField input = go.GetComponent<InputField>();
            Toggle toggle = go.GetComponent<Toggle>();
            // Newlines are escaped so that each object stays on one output line.
            if (text && text.enabled) screen.Append(" \"").Append(text.text.Replace("\n", "\\n")).Append('"');
            if (tmp && tmp.enabled) screen.Append(" \"").Append(tmp.text.Replace("\n", "\\n")).Append('"');
            if (input) screen.Append(" [input \"").Append(input.text).Append("\"]");
            if (toggle) screen.Append(toggle.isOn ? " [on]" : " [off]");
            if (image && image.enabled) screen.Append(" <").Append(image.sprite != null ? image.sprite.name : "image").Append(">");
            if (image && image.enabled && image.color.a < 1) screen.Append(" (faded)");
            if (button) screen.Append(button.enabled && button.interactable ? " [button]" : " [button off]");
            screen.Append('\n');
        }
        foreach (Transform child in t) Print(child, depth + 1, screen);
    }

    static void Safely(Action action)
    {
        try { action(); }
        catch (Exception e) { Debug.LogException(e); }
    }
}
