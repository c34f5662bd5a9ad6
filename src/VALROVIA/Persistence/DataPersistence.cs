/*
 * Keeps strings in PlayerPrefs under the prefix plus '/', and records every key it sets in one
 * extra entry, prefix/#keys, joined by newlines, which DeleteAll reads to remove only this
 * storage's entries. For prefix "save", SetString("lvl", "3") writes save/lvl = 3 and save/#keys =
 * lvl.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VALROVIA.Persistence
{
    /// <summary>
    /// Strings kept by key.
    /// </summary>
    public interface IDataStorage
    {
        bool HasKey(string key);
        string GetString(string key, string defaultValue = "");
        void SetString(string key, string value);
        /// <summary>Deletes every key of this storage.</summary>
        void DeleteAll();
    }

    /// <summary>
    /// A storage in PlayerPrefs whose keys carry its own prefix, so DeleteAll leaves other
    /// storages' keys alone.
    /// </summary>
    public class DataPersistence : IDataStorage
    {
        private readonly string prefix;

        public DataPersistence(string prefix)
        {
            this.prefix = prefix + "/";
        }

        private string IndexKey => prefix + "#keys";

        /// <summary>
        /// The index is split on newlines and empty pieces are dropped, so a key must not contain a
        /// newline.
        /// </summary>
        private List<string> Keys => PlayerPrefs.HasKey(IndexKey)
            ? PlayerPrefs.GetString(IndexKey).Split('\n').Where(k => k.Length > 0).ToList()
            : new List<string>();

        public bool HasKey(string key) => PlayerPrefs.HasKey(prefix + key);

        public string GetString(string key, string defaultValue = "") => PlayerPrefs.GetString(prefix + key, defaultValue);

        public void SetString(string key, string value)
        {
            var keys = Keys;
            // The index is rewritten only for a new key, while the value itself is written every
            // time.
            if (!keys.Contains(key))
            {
                keys.Add(key);
                PlayerPrefs.SetString(IndexKey, string.Join("\n", keys));
            }
            PlayerPrefs.SetString(prefix + key, value);
        }

        public void DeleteAll()
        {
            foreach (var key in Keys)
            {
                PlayerPrefs.DeleteKey(prefix + key);
            }
            PlayerPrefs.DeleteKey(IndexKey);
        }
    }
}
