// Stand-in for the Unity engine (UnityEngine core): PlayerPrefs kept in PlayerPrefs.json under Application.persistentDataPath.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's PlayerPrefs with one JSON file. The values are read on first access, and a
    /// key lives in only one of the int, float or string tables. Setting or deleting a key only
    /// marks the store dirty until Save runs. Save writes to a temporary file and then moves it
    /// over the real one, and failures are logged as warnings instead of thrown.
    /// </summary>
    public static class PlayerPrefs
    {
        sealed class Store
        {
            public Dictionary<string, int> ints { get; set; } = new();
            public Dictionary<string, float> floats { get; set; } = new();
            public Dictionary<string, string> strings { get; set; } = new();
        }

        static readonly object s_Lock = new object();
        static Store s_Store;
        static string s_Path;
        static bool s_Dirty;

        internal static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Store Data
        {
            get
            {
                if (s_Store is not null) return s_Store;
                s_Path = FilePath;
                s_Store = new Store();
                try
                {
                    if (File.Exists(s_Path))
                        s_Store = JsonSerializer.Deserialize<Store>(File.ReadAllText(s_Path)) ?? new Store();
                }
                catch (Exception e) { Debug.LogWarning($"PlayerPrefs: could not read {s_Path}: {e.Message}"); }
                s_Store.ints ??= new(); s_Store.floats ??= new(); s_Store.strings ??= new();
                return s_Store;
            }
        }

        static void RemoveOthers(Store d, string key, int keep)
        {
            if (keep != 0) d.ints.Remove(key);
            if (keep != 1) d.floats.Remove(key);
            if (keep != 2) d.strings.Remove(key);
        }

        public static void SetInt(string key, int value) { lock (s_Lock) { var d = Data; RemoveOthers(d, key, 0); d.ints[key] = value; s_Dirty = true; } }
        public static void SetFloat(string key, float value) { lock (s_Lock) { var d = Data; RemoveOthers(d, key, 1); d.floats[key] = value; s_Dirty = true; } }
        public static void SetString(string key, string value) { lock (s_Lock) { var d = Data; RemoveOthers(d, key, 2); d.strings[key] = value ?? ""; s_Dirty = true; } }
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) { lock (s_Lock) return Data.ints.TryGetValue(key, out var v) ? v : defaultValue; }
        public static float GetFloat(string key, float defaultValue) { lock (s_Lock) return Data.floats.TryGetValue(key, out var v) ? v : defaultValue; }
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) { lock (s_Lock) return Data.strings.TryGetValue(key, out var v) ? v : defaultValue; }
        public static bool HasKey(string key) { lock (s_Lock) { var d = Data; return d.ints.ContainsKey(key) || d.floats.ContainsKey(key) || d.strings.ContainsKey(key); } }
        public static void DeleteKey(string key) { lock (s_Lock) { RemoveOthers(Data, key, -1); s_Dirty = true; } }

        public static void Save()
        {
            lock (s_Lock)
            {
                var d = Data;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(s_Path));
                    var tmp = s_Path + ".tmp";
                    File.WriteAllText(tmp, JsonSerializer.Serialize(d, new JsonSerializerOptions { WriteIndented = true }));
                    File.Move(tmp, s_Path, true);
                    s_Dirty = false;
                }
                catch (Exception e) { Debug.LogWarning($"PlayerPrefs: could not write {s_Path}: {e.Message}"); }
            }
        }

        internal static void SaveIfDirty() { if (s_Dirty) Save(); }

        // Forget the loaded values (the next access reads the file again, from the current persistentDataPath).
        internal static void Reset() { lock (s_Lock) { s_Store = null; s_Path = null; s_Dirty = false; } }
    }
}
