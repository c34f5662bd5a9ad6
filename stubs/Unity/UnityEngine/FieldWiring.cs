// Stand-in for what the engine's scene and prefab files give a script: when a component is added,
// each null serialized field (public, or [SerializeField]) is filled as the editor would have
// left it: a concrete Component gets the object's own component of that type if it has one, else
// a child object named after the field that carries one; a GameObject gets such a child; a
// concrete ScriptableObject (on a component) or [Serializable] class gets a new instance; a string gets "";
// arrays and lists stay empty. Abstract types stay null for the host's scene builder to set.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class FieldWiring
    {
        /// <summary>
        /// Unity allows ten levels of nested serialized classes; this stub stops wiring at six.
        /// </summary>
        private const int MaxDepth = 6;
        [ThreadStatic] private static int nesting;
        internal static readonly Assembly EngineAssembly = typeof(Object).Assembly;

        /// <summary>The serialized fields of a type, base types first, in the engine's rules.</summary>
        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t.Assembly != EngineAssembly; t = t.BaseType) chain.Insert(0, t);
            foreach (var t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (IsSerialized(f))
                        yield return f;
        }

        /// <summary>
        /// Unity also serializes an auto-property's backing field marked [field: SerializeField],
        /// but the k__BackingField test here drops those. The field's type is never checked, so a
        /// public dictionary or plain interface field counts as serialized, where Unity skips it.
        /// </summary>
        internal static bool IsSerialized(FieldInfo f)
            => !f.IsInitOnly && !f.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(f.FieldType)
               && (f.IsPublic || f.IsDefined(typeof(SerializeField), true) || f.IsDefined(typeof(SerializeReference), true)) && !f.Name.Contains("k__BackingField");

        internal static void Wire(object target, GameObject owner, int depth)
        {
            var type = target.GetType();
            if (type.Assembly == EngineAssembly || depth > MaxDepth) return;
            foreach (var field in SerializedFields(type))
            {
                var value = field.GetValue(target);
                if (value == null || (value is Object o && !o))
                {
                    var made = Make(field, target, owner, depth);
                    if (made != null) field.SetValue(target, made);
                }
                else if (IsPlainSerializable(field.FieldType))
                {
                    Wire(value, owner, depth + 1);
                }
            }
        }

        private static object Make(FieldInfo field, object target, GameObject owner, int depth)
        {
            var type = field.FieldType;
            if (type == typeof(string)) return string.Empty;
            if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(type);
            if (type.IsAbstract || type.IsInterface) return null;
            if (typeof(Component).IsAssignableFrom(type))
            {
                if (owner == null || depth >= MaxDepth) return null;
                // Every object has a transform: a Transform field names another object.
                var own = typeof(Transform).IsAssignableFrom(type) ? null : owner.components.FirstOrDefault(c => type.IsInstanceOfType(c) && !ReferenceEquals(c, target));
                if (own != null) return own;
                if (nesting >= MaxDepth) return null;
                nesting++;
                try
                {
                    return Child(owner, field.Name).AddComponent(type);
                }
                finally
                {
                    nesting--;
                }
            }
            if (type == typeof(GameObject))
                return owner == null || depth >= MaxDepth ? null : Child(owner, field.Name);
            if (typeof(ScriptableObject).IsAssignableFrom(type))
                return owner == null ? null : ScriptableObject.CreateInstance(type);
            if (typeof(Object).IsAssignableFrom(type))
                return null;
            if (IsPlainSerializable(type) && depth < MaxDepth)
            {
                var made = Activator.CreateInstance(type, true);
                Wire(made, owner, depth + 1);
                return made;
            }
            return null;
        }

        private static GameObject Child(GameObject owner, string fieldName)
        {
            var child = new GameObject(fieldName);
            child.transform.SetParent(owner.transform, false);
            return child;
        }

        /// <summary>A [Serializable] class of the scripts, or an engine event: the editor always creates these.</summary>
        internal static bool IsPlainSerializable(Type type)
            => type.IsClass && !type.IsAbstract && !typeof(Object).IsAssignableFrom(type) && type != typeof(string)
               && (type.IsDefined(typeof(SerializableAttribute), false) || typeof(Events.UnityEventBase).IsAssignableFrom(type) || type == typeof(Localization.LocalizedString))
               && !typeof(IEnumerable).IsAssignableFrom(type) && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;
    }

    /// <summary>Instantiate: copies an object with its children and components, pointing references inside the copy at the copy.</summary>
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent)
        {
            switch (original)
            {
                case GameObject go:
                    return CloneHierarchy(go, parent);
                case Component component:
                    var copy = CloneHierarchy(component.gameObject, parent);
                    var index = component.gameObject.components.IndexOf(component);
                    return copy.components[index];
                case ScriptableObject so:
                    var map = new Dictionary<object, object>();
                    var clone = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                    CopyFields(so, clone, map);
                    clone.name = so.name + "(Clone)";
                    return clone;
                // Any other Object, such as a clip, comes back as itself, unlike Unity's
                // Instantiate, which returns a new copy.
                default:
                    return original;
            }
        }

        private static GameObject CloneHierarchy(GameObject original, Transform parent)
        {
            var map = new Dictionary<object, object>();
            var pairs = new List<(Component, Component)>();
            var wasAsset = Runtime.CreatingAsset;
            Runtime.CreatingAsset = false;
            Runtime.BeginDefer();
            try
            {
                var root = Copy(original, parent, map, pairs);
                root.name = original.name + "(Clone)";
                foreach (var (from, to) in pairs) CopyFields(from, to, map);
                return root;
            }
            finally
            {
                Runtime.CreatingAsset = wasAsset;
                Runtime.EndDefer();
            }
        }

        private static GameObject Copy(GameObject original, Transform parent, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var copy = new GameObject(original.name);
            copy.SetActiveSilently(original.activeSelf);
            copy.tag = original.tag;
            if (parent != null) copy.transform.SetParent(parent, false);
            map[original] = copy;
            map[original.transform] = copy.transform;
            pairs.Add((original.transform, copy.transform));
            foreach (var component in original.components.Skip(1))
            {
                var c = (Component)Activator.CreateInstance(component.GetType(), true);
                c.gameObjectValue = copy;
                copy.components.Add(c);
                map[component] = c;
                pairs.Add((component, c));
                Runtime.Added(c);
            }
            foreach (var child in original.transform.children.ToList())
                Copy(child.gameObject, copy.transform, map, pairs);
            return copy;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (t.Assembly == FieldWiring.EngineAssembly)
                    {
                        if (t == typeof(Object) || t == typeof(Component) || (t == typeof(Behaviour) && f.Name != "enabledValue")) continue;
                        if (typeof(Events.UnityEventBase).IsAssignableFrom(f.FieldType) && f.GetValue(from) is Events.UnityEventBase events && f.GetValue(to) is Events.UnityEventBase fresh)
                            fresh.CopyPersistent(events, o => map.TryGetValue(o, out var m) ? (Object)m : o);
                        if (typeof(Events.UnityEventBase).IsAssignableFrom(f.FieldType) || typeof(Delegate).IsAssignableFrom(f.FieldType) || f.IsInitOnly) continue;
                    }
                    else if (!FieldWiring.IsSerialized(f)) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string _:
                    return value;
                case Array array:
                    var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (var i = 0; i < array.Length; i++) copy.SetValue(Remap(array.GetValue(i), map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) newList.Add(Remap(item, map));
                    return newList;
                case Events.UnityEventBase events:
                    var fresh = (Events.UnityEventBase)Activator.CreateInstance(value.GetType());
                    fresh.CopyPersistent(events, o => map.TryGetValue(o, out var m) ? (Object)m : o);
                    return fresh;
            }
            if (FieldWiring.IsPlainSerializable(value.GetType()))
            {
                var copy = Activator.CreateInstance(value.GetType(), true);
                CopyFields(value, copy, map);
                return copy;
            }
            // A value of any other type, such as a dictionary, is handed over as the same
            // instance, so the original and the copy share it; Unity does not serialize such a
            // field, and its copy keeps the value the constructor gives.
            return value;
        }
    }
}
