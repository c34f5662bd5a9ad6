// Stand-in for the engine's scripting runtime: lifecycle messages (Awake, OnEnable, Start,
// Update, LateUpdate, OnDisable, OnDestroy, application messages), coroutines, Invoke by name,
// timed actions and the end-of-frame destroy queue. Runs on the main loop's thread.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every script added outside assets in lists that Frame and LateFrame walk each frame:
    /// Start for newly live scripts, then Update, coroutine steps, Invokes and scheduled actions,
    /// and later LateUpdate and the queued destroys. Awake and OnEnable run as a script is added,
    /// or for a whole batch at the outermost EndDefer.
    /// </summary>
    internal static class Runtime
    {
        private static readonly List<Behaviour> behaviours = new List<Behaviour>();
        private static readonly List<Behaviour> startQueue = new List<Behaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(MonoBehaviour owner, string name, float due)> invokes = new List<(MonoBehaviour, string, float)>();
        private static readonly List<(Func<bool> due, Action action)> scheduled = new List<(Func<bool>, Action)>();
        private static readonly List<Object> destroyQueue = new List<Object>();
        private static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();
        private static readonly Dictionary<GameObject, List<Action>> destroyCallbacks = new Dictionary<GameObject, List<Action>>();
        private static readonly Dictionary<Coroutine, float> resumeAt = new Dictionary<Coroutine, float>();
        private static List<Behaviour> deferred;
        private static int deferDepth;

        /// <summary>The scene that new objects go to: the scene being built, else the active one.</summary>
        internal static Scene CreationScene => building ?? SceneManager.GetActiveScene();
        internal static Scene? building;
        internal static bool CreatingAsset;

        /// <summary>While a scene, a copy or a prefab is being built, Awake and OnEnable wait for the whole of it.</summary>
        internal static void BeginDefer()
        {
            if (deferDepth++ == 0) deferred = new List<Behaviour>();
        }

        internal static void EndDefer()
        {
            if (--deferDepth > 0) return;
            var list = deferred;
            deferred = null;
            foreach (var b in list) Activate(b);
        }

        internal static void Added(Component component)
        {
            if (!(component is Behaviour b) || component.gameObject.isAsset) return;
            behaviours.Add(b);
            if (deferred != null) deferred.Add(b);
            else Activate(b);
        }

        private static void Activate(Behaviour b)
        {
            if (b.IsDestroyed || !b.gameObject.activeInHierarchy) return;
            if (!b.awoken)
            {
                b.awoken = true;
                Message(b, "Awake");
            }
            if (b.Live && !b.onEnableCalled)
            {
                b.onEnableCalled = true;
                Message(b, "OnEnable");
                if (!b.started && !startQueue.Contains(b)) startQueue.Add(b);
            }
        }

        private static void Deactivate(Behaviour b)
        {
            if (!b.onEnableCalled) return;
            b.onEnableCalled = false;
            Message(b, "OnDisable");
        }

        internal static IEnumerable<Behaviour> HierarchyBehaviours(GameObject go)
            => go.Descendants(true).SelectMany(g => g.components.OfType<Behaviour>());

        internal static void ActiveChanged(GameObject go, List<Behaviour> before)
        {
            if (go.isAsset) return;
            foreach (var b in HierarchyBehaviours(go).ToList())
                LiveChanged(b, before.Contains(b));
        }

        internal static void LiveChanged(Behaviour b, bool wasLive)
        {
            if (deferred != null && deferred.Contains(b)) return;
            if (b.Live && !wasLive) Activate(b);
            else if (!b.Live && wasLive)
            {
                Deactivate(b);
                if (b is MonoBehaviour mb && !b.gameObject.activeInHierarchy) StopCoroutines(mb);
            }
        }

        // ---- messages ----

        /// <summary>Calls the script's method of that name, if it has one, as the engine does; a fault is logged.</summary>
        internal static object Message(object target, string name, params object[] args)
        {
            var method = Find(target.GetType(), name, args.Length);
            if (method == null) return null;
            try
            {
                var result = method.Invoke(target, method.GetParameters().Length == 0 ? null : args);
                if (result is IEnumerator routine && target is MonoBehaviour mb)
                    StartCoroutine(mb, routine);
                return result;
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        private static MethodInfo Find(Type type, string name, int argCount)
        {
            var key = (type, name, argCount);
            if (methods.TryGetValue(key, out var found)) return found;
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && (m.GetParameters().Length == argCount || m.GetParameters().Length == 0) && !m.IsGenericMethod);
                if (found != null) break;
            }
            methods[key] = found;
            return found;
        }

        /// <summary>Sends an application message (OnApplicationPause, OnApplicationFocus, OnApplicationQuit) to every live script.</summary>
        internal static void Broadcast(string name, params object[] args)
        {
            foreach (var b in behaviours.Where(b => b.Live).ToList())
                Message(b, name, args);
        }

        // ---- frame ----

        internal static void Frame()
        {
            while (startQueue.Count > 0)
            {
                var starting = startQueue.ToList();
                startQueue.Clear();
                foreach (var b in starting.Where(b => b.Live && !b.started))
                {
                    b.started = true;
                    Message(b, "Start");
                }
            }
            foreach (var b in behaviours.Where(b => b.Live && b.started).ToList())
                Message(b, "Update");
            StepCoroutines();
            RunInvokes();
            RunScheduled();
        }

        internal static void LateFrame()
        {
            foreach (var b in behaviours.Where(b => b.Live && b.started).ToList())
                Message(b, "LateUpdate");
            var queue = destroyQueue.ToList();
            destroyQueue.Clear();
            foreach (var obj in queue) DestroyNow(obj);
            Input.EndFrame();
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            var co = new Coroutine(owner, routine);
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                co.done = true;
                return co;
            }
            Advance(co);
            if (!co.done) coroutines.Add(co);
            return co;
        }

        internal static void StopCoroutine(Coroutine co)
        {
            if (co == null) return;
            co.done = true;
            coroutines.Remove(co);
        }

        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in coroutines.Where(c => c.owner == owner && c.routine == routine).ToList()) StopCoroutine(co);
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var co in coroutines.Where(c => c.owner == owner).ToList()) StopCoroutine(co);
        }

        private static void StepCoroutines()
        {
            // The copy includes coroutines started earlier in this frame, so one started in Update
            // that yields null resumes in this same frame's step, where Unity resumes it on the
            // next frame.
            foreach (var co in coroutines.ToList())
            {
                if (co.done) continue;
                if (co.owner.IsDestroyed || !co.owner.gameObject.activeInHierarchy)
                {
                    StopCoroutine(co);
                    continue;
                }
                if (!Ready(co)) continue;
                Advance(co);
                if (co.done) coroutines.Remove(co);
            }
        }

        private static bool Ready(Coroutine co)
        {
            switch (co.waitingFor)
            {
                case null:
                    return true;
                case WaitForSeconds _:
                    // WaitForSeconds is timed by Time.realtimeSinceStartup here, so it does not
                    // follow the scaled game time that Unity uses.
                    return Time.realtimeSinceStartup >= resumeAt[co];
                case Coroutine other:
                    return other.done;
                case AsyncOperation operation:
                    return operation.isDone;
                // A yielded Task is awaited here, while Unity does not wait on a Task and resumes
                // after one frame.
                case Task task:
                    return task.IsCompleted;
                default:
                    // Any other yielded object resumes at the next step, so no end-of-frame or
                    // fixed-update timing is kept as in Unity.
                    return true;
            }
        }

        private static void Advance(Coroutine co)
        {
            co.waitingFor = null;
            resumeAt.Remove(co);
            while (co.stack.Count > 0)
            {
                var top = co.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.done = true;
                    return;
                }
                if (!moved)
                {
                    co.stack.Pop();
                    continue;
                }
                var yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                co.waitingFor = yielded;
                if (yielded is WaitForSeconds wait) resumeAt[co] = Time.realtimeSinceStartup + wait.seconds;
                return;
            }
            co.done = true;
        }

        // ---- Invoke, timed actions ----

        internal static void Invoke(MonoBehaviour owner, string name, float time) => invokes.Add((owner, name, Time.realtimeSinceStartup + time));

        internal static void CancelInvokes(MonoBehaviour owner) => invokes.RemoveAll(i => i.owner == owner);

        private static void RunInvokes()
        {
            var now = Time.realtimeSinceStartup;
            foreach (var invoke in invokes.Where(i => i.due <= now).ToList())
            {
                invokes.Remove(invoke);
                // A missing method is skipped silently here, while Unity logs an error that the
                // method couldn't be called.
                if (!invoke.owner.IsDestroyed) Message(invoke.owner, invoke.name);
            }
        }

        /// <summary>Runs the action on the first frame at which the condition holds.</summary>
        internal static void Schedule(Func<bool> due, Action action) => scheduled.Add((due, action));

        private static void RunScheduled()
        {
            foreach (var entry in scheduled.ToList())
            {
                if (!entry.due()) continue;
                scheduled.Remove(entry);
                try
                {
                    entry.action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        // ---- destruction ----

        internal static void QueueDestroy(Object obj)
        {
            if (!destroyQueue.Contains(obj)) destroyQueue.Add(obj);
        }

        /// <summary>Runs the action when the object is destroyed.</summary>
        internal static void OnDestroyed(GameObject go, Action action)
        {
            if (!destroyCallbacks.TryGetValue(go, out var list)) destroyCallbacks[go] = list = new List<Action>();
            list.Add(action);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            switch (obj)
            {
                case GameObject go:
                    var all = go.Descendants(true).ToList();
                    foreach (var b in all.SelectMany(g => g.components.OfType<Behaviour>()).ToList())
                        EndBehaviour(b);
                    if (go.transform.parent != null) go.transform.parent.children.Remove(go.transform);
                    else go.sceneValue.Remove(go);
                    foreach (var g in all)
                    {
                        foreach (var c in g.components) c.MarkDestroyed();
                        g.MarkDestroyed();
                        if (destroyCallbacks.TryGetValue(g, out var callbacks))
                        {
                            destroyCallbacks.Remove(g);
                            foreach (var callback in callbacks) callback();
                        }
                    }
                    break;
                case Transform t:
                    DestroyNow(t.gameObject);
                    break;
                case Component c:
                    if (c is Behaviour behaviour) EndBehaviour(behaviour);
                    c.gameObject.components.Remove(c);
                    c.MarkDestroyed();
                    break;
                default:
                    // A destroyed ScriptableObject gets only OnDestroy here, while Unity sends
                    // OnDisable before it.
                    if (obj is ScriptableObject) Message(obj, "OnDestroy");
                    obj.MarkDestroyed();
                    break;
            }
        }

        private static void EndBehaviour(Behaviour b)
        {
            if (b.Live) Deactivate(b);
            if (b.awoken) Message(b, "OnDestroy");
            if (b is MonoBehaviour mb)
            {
                StopCoroutines(mb);
                CancelInvokes(mb);
            }
            behaviours.Remove(b);
            startQueue.Remove(b);
            b.MarkDestroyed();
        }

        /// <summary>The components of the objects in loaded scenes, active ones unless includeInactive.</summary>
        internal static IEnumerable<Component> LiveComponents(bool includeInactive)
            => SceneManager.LoadedScenes().SelectMany(s => s.data.roots.ToList())
                .SelectMany(r => r.Descendants(includeInactive))
                .Where(g => includeInactive || g.activeInHierarchy)
                .SelectMany(g => g.components.Where(c => !c.IsDestroyed));
    }
}
