// Stand-in for the engine's JsonUtility, over Newtonsoft.Json with the engine's field rules:
// public fields and [SerializeField] private ones, no properties, no engine-object references.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// Serializes and parses through Newtonsoft.Json, building each object with its parameterless
    /// constructor, or uninitialized when it has none.
    /// </summary>
    public static class JsonUtility
    {
        /// <summary>
        /// Null fields are written as null here, where Unity writes a null field of a serializable
        /// class as an object of default values.
        /// </summary>
        internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new EngineContractResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            NullValueHandling = NullValueHandling.Include
        };

        public static string ToJson(object obj) => ToJson(obj, false);

        /// <summary>
        /// This stub also writes arrays and primitives at the top level, which Unity's JsonUtility
        /// does not support.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint)
            => obj == null ? string.Empty : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, Settings);

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) throw new ArgumentException("JSON parse error: The document is empty.");
            try
            {
                return JsonConvert.DeserializeObject(json, type, Settings);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }
    }

    internal class EngineContractResolver : DefaultContractResolver
    {
        protected override List<MemberInfo> GetSerializableMembers(Type objectType)
        {
            var fields = new List<MemberInfo>();
            for (var t = objectType; t != null && t != typeof(object); t = t.BaseType)
                fields.InsertRange(0, t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => FieldWiring.IsSerialized(f) && !IsEngineObject(f.FieldType)));
            return fields;
        }

        protected virtual bool IsEngineObject(Type type) => typeof(Object).IsAssignableFrom(type);

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
            property.Readable = true;
            property.Writable = true;
            return property;
        }

        protected override JsonObjectContract CreateObjectContract(Type objectType)
        {
            var contract = base.CreateObjectContract(objectType);
            var constructor = objectType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            contract.DefaultCreator = constructor != null ? () => constructor.Invoke(null) : () => RuntimeHelpers.GetUninitializedObject(objectType);
            contract.DefaultCreatorNonPublic = false;
            contract.OverrideCreator = null;
            contract.CreatorParameters.Clear();
            return contract;
        }
    }
}
