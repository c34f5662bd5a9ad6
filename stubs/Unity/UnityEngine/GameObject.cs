// Stand-in for the engine's GameObject, Component, Behaviour and MonoBehaviour: components on
// objects in a Transform hierarchy, active state, and the lifecycle messages run by Runtime.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        internal Scene sceneValue;
        /// <summary>A prefab or template: its components get no lifecycle messages.</summary>
        internal bool isAsset;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            isAsset = Runtime.CreatingAsset;
            if (!isAsset)
            {
                sceneValue = Runtime.CreationScene;
                sceneValue.Add(this);
            }
            // Each object starts with a RectTransform, where Unity gives a plain Transform to any
            // object not made for UI.
            AddComponentInternal(typeof(RectTransform), true);
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
                AddComponent(type);
        }

        public Transform transform => (Transform)components[0];

        public GameObject gameObject => this;

        public Scene scene => transform.parent != null ? transform.parent.gameObject.scene : sceneValue;

        public string tag { get; set; } = "Untagged";

        public bool activeSelf => active;

        public bool activeInHierarchy => active && !isAsset && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Compares plain strings, so an undefined tag just gives false, where Unity reports an
        /// error for a tag that is not defined.
        /// </summary>
        public bool CompareTag(string value) => tag == value;

        internal void SetActiveSilently(bool value) => active = value;

        public void SetActive(bool value)
        {
            if (active == value) return;
            var before = Runtime.HierarchyBehaviours(this).Where(b => b.Live).ToList();
            active = value;
            Runtime.ActiveChanged(this, before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Every object carries a RectTransform, so adding a Transform gives that one.</summary>
        public Component AddComponent(Type type) => typeof(Transform).IsAssignableFrom(type) ? transform : AddComponentInternal(type, false);

        private Component AddComponentInternal(Type type, bool isTransform)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObjectValue = this;
            components.Add(component);
            if (!isTransform)
            {
                foreach (var required in type.GetCustomAttributes(typeof(RequireComponent), true).Cast<RequireComponent>())
                    foreach (var t in required.Types)
                        if (t != null && GetComponent(t) == null)
                            AddComponent(t);
                FieldWiring.Wire(component, this, 0);
            }
            Runtime.Added(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.IsDestroyed);

        public T[] GetComponents<T>() => components.Where(c => c is T && !c.IsDestroyed).Cast<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
            => Descendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();

        internal IEnumerable<GameObject> Descendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy && !isAsset) yield break;
            if (!includeInactive && !activeSelf) yield break;
            yield return this;
            foreach (var child in transform.children.ToList())
                foreach (var g in child.gameObject.Descendants(includeInactive))
                    yield return g;
        }

        internal void MoveToScene(Scene target)
        {
            sceneValue.Remove(this);
            sceneValue = target;
            target.Add(this);
        }
    }

    public class Component : Object
    {
        internal GameObject gameObjectValue;

        public GameObject gameObject => gameObjectValue;

        public Transform transform => gameObjectValue?.transform;

        public string tag
        {
            get => gameObject.tag;
            set => gameObject.tag = value;
        }

        public override string name
        {
            get => gameObjectValue != null ? gameObjectValue.name : base.name;
            set
            {
                if (gameObjectValue != null) gameObjectValue.name = value;
                else base.name = value;
            }
        }

        public bool CompareTag(string value) => gameObject.CompareTag(value);

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool enabledValue = true;

        internal bool awoken;
        internal bool started;
        internal bool onEnableCalled;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                var before = Live;
                enabledValue = value;
                Runtime.LiveChanged(this, before);
            }
        }

        public bool isActiveAndEnabled => Live;

        /// <summary>Enabled on an active object that is not a prefab or template.</summary>
        internal bool Live => enabledValue && !IsDestroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Runtime.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine) => Runtime.StopCoroutine(routine);

        public void StopCoroutine(IEnumerator routine) => Runtime.StopCoroutine(this, routine);

        /// <summary>Calls the named method of this script after the delay, as the engine does.</summary>
        public void Invoke(string methodName, float time) => Runtime.Invoke(this, methodName, time);
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly IEnumerator routine;
        internal object waitingFor;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
            stack.Push(routine);
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

}
