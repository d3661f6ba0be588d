// Stand-in for the Unity player (not Unity): starts the game in a data folder, runs its frames and
// carries out typed commands (clicks, typing, keys, the stick, a text dump of the screen).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Player
{
    public const float FrameTime = 1f / 60f;

    /// <summary>True paces frames to the wall clock; false runs them as fast as it can (tests).</summary>
    public static bool realTime = true;
    static bool stickHeld;

    public static bool HasQuit { get { return Engine.quitRequested; } }

    public static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: Player DATA_DIR [--server HOST]");
            return 2;
        }
        int at = Array.IndexOf(args, "--server");
        Start(args[0], at >= 0 && at + 1 < args.Length ? args[at + 1] : "127.0.0.1");
        // Typed at a terminal, the game keeps running its frames while the next line is awaited.
        var lines = new System.Collections.Concurrent.BlockingCollection<string>();
        new Thread(() =>
        {
            string read;
            while ((read = Console.ReadLine()) != null) lines.Add(read);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
        while (!HasQuit)
        {
            if (!lines.TryTake(out string line, Console.IsInputRedirected ? Timeout.Infinite : 0))
            {
                if (lines.IsCompleted) break;
                Wait(FrameTime);
                continue;
            }
            if (line.Trim() == "quit") break;
            Console.Write(Execute(line));
        }
        Stop();
        return 0;
    }

    /// <summary>Makes the phone's folders in the data folder and loads scene 0.</summary>
    public static void Start(string dataFolder, string server)
    {
        // Unity's Application exposes only a read-only dataPath and has no dataFolder to assign;
        // here the caller picks the folder.
        Application.dataFolder = Path.GetFullPath(dataFolder);
        Directory.CreateDirectory(Path.Combine(Application.dataFolder, "Music"));
        Directory.CreateDirectory(Application.persistentDataPath + "/Music");
        PlayerPrefs.Reload();
        Engine.quitRequested = false;
        stickHeld = false;
        Scenes.server = server;
        // Unity's SceneManager has no builders table or Load method and loads scenes from the
        // build settings with LoadScene; here each index is mapped to a method that creates that
        // scene's objects.
        SceneManager.builders[0] = Scenes.Menu;
        SceneManager.builders[1] = Scenes.Music;
        SceneManager.builders[2] = Scenes.LevelEditor;
        SceneManager.Load(0);
    }

    public static void Stop() { Engine.Quit(); }

    /// <summary>Runs frames for the given seconds of game time.</summary>
    public static void Wait(float seconds)
    {
        var clock = Stopwatch.StartNew();
        for (int frame = 1; frame * FrameTime <= seconds + 1e-4f && !HasQuit; frame++)
        {
            Engine.Frame(FrameTime);
            int ahead = (int)(frame * FrameTime * 1000 - clock.ElapsedMilliseconds);
            Thread.Sleep(realTime ? Math.Max(ahead, 0) : 1);
        }
    }

    /// <summary>Carries out one command line and returns what it prints.</summary>
    public static string Execute(string line)
    {
        string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "";
        try
        {
            switch (words[0])
            {
                case "wait": Wait(float.Parse(words[1], CultureInfo.InvariantCulture)); return "";
                case "screen": return Screen();
                // Unity's Input only reads real devices and has no Press method.
                case "key": Input.Press(Enum.Parse<KeyCode>(words[1], true)); return "";
                case "stick": Stick(words); return "";
            }
            GameObject target = Find(words[1]);
            if (target == null) return "No active object " + words[1] + "\n";
            switch (words[0])
            {
                case "click": target.GetComponent<Button>().Click(); break;
                case "type": target.GetComponent<InputField>().text = words.Length > 2 ? words[2] : ""; break;
                case "select": target.GetComponent<Dropdown>().value = int.Parse(words[2]); break;
                case "press":
                    // Unity's GameObject has no public components list, and Unity raises
                    // OnMouseDown itself when the mouse goes down over a collider; here the
                    // message is sent straight to each component.
                    foreach (Component c in target.components.ToArray()) Engine.Send(c, "OnMouseDown");
                    break;
                case "scroll":
                    // Unity's PointerEventData constructor requires an EventSystem, unlike the
                    // parameterless one used here.
                    foreach (IPointerDownHandler handler in target.components.OfType<IPointerDownHandler>().ToArray())
                        handler.OnPointerDown(new PointerEventData());
                    target.GetComponent<Scrollbar>().value = float.Parse(words[2], CultureInfo.InvariantCulture);
                    foreach (IPointerUpHandler handler in target.components.OfType<IPointerUpHandler>().ToArray())
                        handler.OnPointerUp(new PointerEventData());
                    break;
                default: return "Unknown command " + words[0] + "\n";
            }
        }
        catch (Exception e)
        {
            return "Error: " + (e is System.Reflection.TargetInvocationException ? e.InnerException : e) + "\n";
        }
        return "";
    }

    // Drags the on-screen stick toward (x, y) in -1..1, or lets it go.
    static void Stick(string[] words)
    {
        var stick = UnityEngine.Object.FindObjectOfType<VirtualJoystick>();
        if (stick == null) return;
        if (words.Length < 3)
        {
            stick.OnPointerUp(new PointerEventData());
            stickHeld = false;
            return;
        }
        float x = float.Parse(words[1], CultureInfo.InvariantCulture), y = float.Parse(words[2], CultureInfo.InvariantCulture);
        var rect = (RectTransform)stick.transform;
        var data = new PointerEventData
        {
            position = new Vector2(rect.position.x + rect.sizeDelta.x * (x - 1) / 2, rect.position.y + rect.sizeDelta.y * (y + 1) / 2)
        };
        if (stickHeld) stick.OnDrag(data);
        else stick.OnPointerDown(data);
        stickHeld = true;
    }

    static IEnumerable<GameObject> Active(IEnumerable<GameObject> objects) { return objects.Where(go => go.activeInHierarchy); }

    static IEnumerable<GameObject> AllObjects() { return Engine.roots.ToArray().SelectMany(root => root.Tree()); }

    static IEnumerable<GameObject> Below(GameObject go) { return go.Tree().Skip(1); }

    /// <summary>
    /// Names joined by '/': the first is any active object, each next one an active object below the
    /// one before; "Name[i]" takes the i-th of that name.
    /// </summary>
    public static GameObject Find(string path)
    {
        IEnumerable<GameObject> scope = AllObjects();
        GameObject found = null;
        foreach (string part in path.Split('/'))
        {
            string name = part;
            int index = 0;
            if (part.EndsWith("]") && part.Contains('['))
            {
                name = part.Substring(0, part.LastIndexOf('['));
                index = int.Parse(part.Substring(name.Length + 1, part.Length - name.Length - 2));
            }
            found = Active(scope).Where(go => go.name == name).Skip(index).FirstOrDefault();
            if (found == null) return null;
            scope = Below(found);
        }
        return found;
    }

    static string PathOf(GameObject go)
    {
        return go.transform.parent == null ? go.name : PathOf(go.transform.parent.gameObject) + "/" + go.name;
    }

    /// <summary>Every active Text, InputField, Dropdown and Button with its text or value.</summary>
    public static string Screen()
    {
        var text = new StringBuilder();
        foreach (GameObject go in Active(AllObjects()))
            foreach (Component c in go.components)
            {
                if (c is Text label) text.AppendLine(PathOf(go) + " = \"" + label.text + "\"");
                else if (c is InputField field) text.AppendLine(PathOf(go) + " [InputField] = \"" + field.text + "\"");
                else if (c is Dropdown dropdown)
                    text.AppendLine(PathOf(go) + " [Dropdown] = " + dropdown.value + " \"" + dropdown.options.ElementAtOrDefault(dropdown.value) + "\"");
                else if (c is Button button) text.AppendLine(PathOf(go) + " [Button]" + (button.interactable ? "" : " (not interactable)"));
            }
        return text.ToString();
    }
}
