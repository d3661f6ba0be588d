// Stand-in for Unity's platform services (not Unity): Time, Input, Application, PlayerPrefs, Debug
// and Resources, backed by the player's data folder and the game's src/Resources folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    /// <summary>
    /// The values start at 0 in this stub, while Unity's KeyCode.A is 97.
    /// </summary>
    public enum KeyCode { A, D, S, W }

    public static class Input
    {
        static HashSet<KeyCode> pressed = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }

        // A key pressed between frames reads as down during the next frame only.
        internal static void Press(KeyCode key) { pressed.Add(key); }

        internal static void EndFrame()
        {
            down = pressed;
            pressed = new HashSet<KeyCode>();
        }
    }

    public enum RuntimePlatform { OSXPlayer, IPhonePlayer, LinuxPlayer }

    public static class Application
    {
        internal static string dataFolder;

        /// <summary>
        /// This stub gives one fixed folder on every platform, while Unity's path depends on the
        /// platform.
        /// </summary>
        public static string persistentDataPath { get { return dataFolder + "/Android/data/game/files"; } }
        public static int targetFrameRate { get; set; }
        /// <summary>
        /// This stub always reports LinuxPlayer, while Unity reports the platform the player
        /// actually runs on.
        /// </summary>
        public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }

        /// <summary>
        /// This stub only sets Engine.quitRequested, while Unity's Quit ends the player.
        /// </summary>
        public static void Quit() { Engine.quitRequested = true; }
        /// <summary>
        /// This stub prints the address, while Unity's OpenURL opens it.
        /// </summary>
        public static void OpenURL(string url) { Console.WriteLine("OpenURL: " + url); }
    }

    /// <summary>Kept in the file PlayerPrefs.txt of the player's data folder, one "key type value" a line.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;

        static string FilePath { get { return Path.Combine(Application.dataFolder, "PlayerPrefs.txt"); } }

        static Dictionary<string, object> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, object>();
                if (File.Exists(FilePath))
                    foreach (string[] parts in File.ReadAllLines(FilePath).Select(l => l.Split('\t', 3)))
                        values[parts[0]] = parts[1] == "int" ? int.Parse(parts[2], CultureInfo.InvariantCulture)
                                         : parts[1] == "float" ? float.Parse(parts[2], CultureInfo.InvariantCulture)
                                         : (object)parts[2];
                return values;
            }
        }

        internal static void Reload() { values = null; }

        /// <summary>
        /// This stub rewrites the whole file on every set, while Unity keeps changes in memory
        /// until PlayerPrefs.Save or quitting.
        /// </summary>
        static void Set(string key, object value)
        {
            Values[key] = value;
            File.WriteAllLines(FilePath, values.Select(kv => kv.Key + "\t" + (kv.Value is int ? "int" : kv.Value is float ? "float" : "string")
                                                            + "\t" + Convert.ToString(kv.Value, CultureInfo.InvariantCulture)));
        }

        public static bool HasKey(string key) { return Values.ContainsKey(key); }
        public static int GetInt(string key) { return Values.TryGetValue(key, out object v) && v is int i ? i : 0; }
        public static float GetFloat(string key) { return Values.TryGetValue(key, out object v) && v is float f ? f : 0f; }
        public static string GetString(string key) { return Values.TryGetValue(key, out object v) && v is string s ? s : ""; }
        public static void SetInt(string key, int value) { Set(key, value); }
        public static void SetFloat(string key, float value) { Set(key, value); }
        public static void SetString(string key, string value) { Set(key, value); }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
    }

    public class TextAsset : Object
    {
        public string text { get; internal set; }
    }

    public static class Resources
    {
        internal static string folder = Path.Combine(AppContext.BaseDirectory, "Resources");

        /// <summary>The path has no extension: .xml and .txt files give a TextAsset, .mp3 an AudioClip.</summary>
        public static Object Load(string path)
        {
            string file = Path.Combine(folder, path);
            if (File.Exists(file + ".mp3")) return AudioClip.Load(file + ".mp3");
            foreach (string extension in new[] { ".xml", ".txt" })
                if (File.Exists(file + extension))
                    return new TextAsset { name = Path.GetFileName(path), text = File.ReadAllText(file + extension) };
            return null;
        }
    }
}
