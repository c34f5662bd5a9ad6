using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace VALROVIA.Persistence
{
    /// <summary>
    /// A storage kept in memory and loaded from and saved to somewhere else as a whole.
    /// </summary>
    public interface IFullDataStorage : IDataStorage
    {
        event Action<IFullDataStorage> OnDataChanged;

        /// <summary>Reads the stored data; throws the IO exception when there is none yet.</summary>
        void Load();

        void Save();
    }

    /// <summary>
    /// Reads and writes one object to one file.
    /// </summary>
    public interface IObjectFileStorer
    {
        T Load<T>();
        void Save<T>(T value);
    }

    /// <summary>
    /// An object as JSON in a file.
    /// </summary>
    public class JsonObjectFileStorer : IObjectFileStorer
    {
        private readonly string path;

        public JsonObjectFileStorer(string path)
        {
            this.path = path;
        }

        public T Load<T>() => JsonConvert.DeserializeObject<T>(File.ReadAllText(path));

        public void Save<T>(T value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
        }

        public override string ToString() => path;
    }

    /// <summary>
    /// Keys and values in memory, loaded from and saved to a file through its storer.
    /// </summary>
    public class FileBaseDataStorage : IFullDataStorage
    {
        private readonly IObjectFileStorer storer;
        private Dictionary<string, string> values = new Dictionary<string, string>();

        public event Action<IFullDataStorage> OnDataChanged;

        public FileBaseDataStorage(IObjectFileStorer storer)
        {
            this.storer = storer;
        }

        public void Load()
        {
            values = storer.Load<Dictionary<string, string>>() ?? new Dictionary<string, string>();
        }

        public void Save() => storer.Save(values);

        public bool HasKey(string key) => values.ContainsKey(key);

        public string GetString(string key, string defaultValue = "") => values.TryGetValue(key, out var value) ? value : defaultValue;

        public void SetString(string key, string value)
        {
            if (values.TryGetValue(key, out var old) && old == value) return;
            values[key] = value;
            OnDataChanged?.Invoke(this);
        }

        public void DeleteAll()
        {
            values.Clear();
            OnDataChanged?.Invoke(this);
        }
    }
}
