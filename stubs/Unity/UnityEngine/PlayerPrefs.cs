// Stand-in for the engine's PlayerPrefs: key-value pairs kept in a file of the data folder.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the pairs in memory, reloading when the data folder's path changes, and rewrites the
    /// whole file on every set or delete, where Unity writes to disk only on Save or at quit.
    /// </summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, object> values;
        private static string loadedFrom;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static Dictionary<string, object> Values
        {
            get
            {
                if (values == null || loadedFrom != FilePath)
                {
                    loadedFrom = FilePath;
                    values = File.Exists(FilePath)
                        ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, object>()
                        : new Dictionary<string, object>();
                }
                return values;
            }
        }

        public static bool HasKey(string key) => Values.ContainsKey(key);

        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;

        public static void SetString(string key, string value) => Set(key, value);

        public static void DeleteKey(string key)
        {
            Values.Remove(key);
            Save();
        }

        private static void Set(string key, object value)
        {
            Values[key] = value;
            Save();
        }

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values, Formatting.Indented));
        }
    }
}
