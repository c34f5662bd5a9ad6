// Stand-in for the engine's Resources folders: the parts' Resources/ folders copied beside the
// build. A ScriptableObject comes from <path>.json (its "$type" member names the concrete type;
// a field of an engine-object type holds the Resources path of the asset it refers to), a
// TextAsset from another text file, a component type from a prefab object carrying it (wired as
// the serialized-field rule does, its values from <path>.json when there is one). Art and sound
// are blank placeholders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Caches each load by path and requested type, building assets from JSON, from text files or
    /// as a new GameObject carrying the requested component.
    /// </summary>
    public static class Resources
    {
        private static readonly Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object>();

        /// <summary>The folders searched, in order; by default the Resources folder beside the build.</summary>
        public static readonly List<string> Roots = new List<string> { Path.Combine(AppContext.BaseDirectory, "Resources") };

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path) => Load(path, typeof(Object));

        public static Object Load(string path, Type type)
        {
            if (cache.TryGetValue((path, type), out var cached) && cached) return cached;
            var loaded = LoadUncached(path, type);
            if (loaded != null) cache[(path, type)] = loaded;
            return loaded;
        }

        internal static string FindFile(string path, params string[] extensions)
        {
            foreach (var root in Roots)
            {
                foreach (var extension in extensions)
                {
                    var file = Path.Combine(root, path + extension);
                    if (File.Exists(file)) return file;
                }
            }
            return null;
        }

        private static Object LoadUncached(string path, Type type)
        {
            var name = Path.GetFileName(path);
            // These types give a fresh placeholder for any path, even one with no file, where
            // Unity returns null for a missing asset.
            if (type == typeof(Sprite) || type == typeof(Texture2D) || type == typeof(Texture) || type == typeof(AudioClip))
            {
                var placeholder = (Object)Activator.CreateInstance(type, true);
                placeholder.name = name;
                return placeholder;
            }
            if (typeof(Component).IsAssignableFrom(type) || type == typeof(GameObject))
                return FindFile(path, ".json", ".prefab") == null ? null : LoadPrefab(path, type);
            var json = FindFile(path, ".json");
            if (type == typeof(TextAsset) || (json == null && type == typeof(Object)))
            {
                var file = json ?? FindFile(path, ".txt", ".bytes", ".csv", ".xml", "");
                return file == null ? null : new TextAsset(File.ReadAllText(file)) { name = name };
            }
            if (json == null) return null;
            var data = JObject.Parse(File.ReadAllText(json));
            var concrete = type;
            if (data["$type"] != null)
            {
                concrete = FindType((string)data["$type"]) ?? type;
                data.Remove("$type");
            }
            if (!typeof(ScriptableObject).IsAssignableFrom(concrete) || concrete.IsAbstract || !type.IsAssignableFrom(concrete)) return null;
            var asset = ScriptableObject.CreateInstance(concrete);
            asset.name = name;
            Populate(data.ToString(), asset);
            return asset;
        }

        private static Object LoadPrefab(string path, Type type)
        {
            var wasAsset = Runtime.CreatingAsset;
            Runtime.CreatingAsset = true;
            try
            {
                var go = new GameObject(Path.GetFileName(path));
                // Only the requested component is added and only the .json fills it, so a .prefab
                // file counts just as proof that the asset exists and its contents are never read.
                var component = type == typeof(GameObject) ? null : go.AddComponent(type);
                var json = FindFile(path, ".json");
                if (json != null && component != null) Populate(File.ReadAllText(json), component);
                return (Object)component ?? go;
            }
            finally
            {
                Runtime.CreatingAsset = wasAsset;
            }
        }

        /// <summary>Sets the object's serialized fields from JSON; engine-object fields hold Resources paths.</summary>
        internal static void Populate(string json, object target)
            => JsonConvert.PopulateObject(json, target, AssetSettings);

        private static readonly JsonSerializerSettings AssetSettings = new JsonSerializerSettings
        {
            ContractResolver = new AssetContractResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Converters = { new AssetReferenceConverter() }
        };

        private class AssetContractResolver : EngineContractResolver
        {
            protected override bool IsEngineObject(Type type) => false;
        }

        private class AssetReferenceConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => typeof(Object).IsAssignableFrom(objectType);

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
                => reader.TokenType == JsonToken.String ? Load((string)reader.Value, objectType) : null;

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => writer.WriteValue(((Object)value).name);
        }

        internal static Type FindType(string name)
            => AppDomain.CurrentDomain.GetAssemblies().SelectMany(a =>
            {
                try
                {
                    return a.GetTypes();
                }
                catch
                {
                    return new Type[0];
                }
            }).FirstOrDefault(t => t.FullName == name || t.Name == name);

        public static void UnloadAsset(Object assetToUnload)
        {
            // Only forgets the cache entries, so the object stays usable and a later Load builds a
            // new one.
            foreach (var key in cache.Where(p => ReferenceEquals(p.Value, assetToUnload)).Select(p => p.Key).ToList()) cache.Remove(key);
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            // Unloads nothing and returns an operation that is already done.
            var operation = new AsyncOperation();
            operation.Complete();
            return operation;
        }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text)
        {
            this.text = text;
        }

        public string text { get; }
    }

    /// <summary>Blank placeholder art.</summary>
    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
    }

    public class Sprite : Object
    {
    }
}
