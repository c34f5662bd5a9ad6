// Stand-in for the engine's UnityEngine.Object and ScriptableObject: names, the engine's null
// (a destroyed object equals null), Instantiate, Destroy, DontDestroyOnLoad and FindObjectOfType.
using System;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Gives each object an increasing id for hashing and makes a destroyed object equal null and
    /// read as false, while Destroy and Instantiate hand the work to Runtime and Cloner.
    /// </summary>
    public class Object
    {
        private static int nextId;
        private readonly int instanceId = ++nextId;
        private bool destroyed;

        private string nameValue;

        public virtual string name
        {
            get => nameValue;
            set => nameValue = value;
        }

        public HideFlags hideFlags { get; set; }

        internal bool IsDestroyed => destroyed;

        internal virtual void MarkDestroyed() => destroyed = true;

        public static implicit operator bool(Object obj) => !ReferenceEquals(obj, null) && !obj.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            var aNull = ReferenceEquals(a, null) || a.destroyed;
            var bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;

        public override int GetHashCode() => instanceId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>Destroys the object at the end of the frame (a GameObject with its children).</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (!obj) return;
            if (t > 0f)
            {
                // The delay runs on Time.realtimeSinceStartup, whereas Unity counts it in scaled
                // game time.
                var end = Time.realtimeSinceStartup + t;
                Runtime.Schedule(() => Time.realtimeSinceStartup >= end, () => Destroy(obj));
                return;
            }
            Runtime.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj) => Runtime.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.SetParent(null);
            go.MoveToScene(SceneManagement.SceneManager.DontDestroyOnLoadScene);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        /// <summary>
        /// instantiateInWorldSpace is ignored here, while in Unity it decides whether the copy
        /// keeps its world position under the new parent.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
            => (T)Cloner.Clone(original, parent);

        public static Object Instantiate(Object original) => Cloner.Clone(original, null);

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();

        public static Object FindObjectOfType(Type type) => Runtime.LiveComponents(false).FirstOrDefault(type.IsInstanceOfType);

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
            => Runtime.LiveComponents(includeInactive).OfType<T>().ToArray();
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        DontSave = 52
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.name = string.Empty;
            FieldWiring.Wire(instance, null, 0);
            Runtime.Message(instance, "Awake");
            Runtime.Message(instance, "OnEnable");
            return instance;
        }
    }
}
