// Stand-in for the engine's UnityEngine.Events: events with runtime listeners.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>
    /// An event's listeners: those added at run time, and the persistent calls a scene or prefab
    /// file binds (a method of an object, by name), which Instantiate carries over to the copy.
    /// </summary>
    public abstract class UnityEventBase
    {
        internal readonly List<(Object target, string method)> persistent = new List<(Object, string)>();

        /// <summary>Binds the event to the object's method, as the editor does.</summary>
        public void AddPersistentListener(Object target, string methodName) => persistent.Add((target, methodName));

        protected void InvokePersistent(params object[] args)
        {
            foreach (var (target, method) in persistent.ToList())
                if (target) Runtime.Message(target, method, args);
        }

        internal void CopyPersistent(UnityEventBase from, Func<Object, Object> remap)
        {
            foreach (var (target, method) in from.persistent) persistent.Add((remap(target), method));
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void RemoveListener(UnityAction call) => listeners.Remove(call);

        public void RemoveAllListeners() => listeners.Clear();

        public void Invoke()
        {
            foreach (var listener in listeners.ToList()) listener();
            InvokePersistent();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => listeners.Add(call);

        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (var listener in listeners.ToList()) listener(arg0);
            InvokePersistent(arg0);
        }
    }
}
