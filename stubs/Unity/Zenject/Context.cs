// Stand-in for Zenject's contexts: the owner of a container runs its NonLazy roots and its
// IInitializable, ITickable, IDisposable and ILateDisposable objects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenject
{
    public enum LoadSceneRelationship
    {
        None,
        Child,
        Sibling
    }

    /// <summary>Runs the lifecycle of the objects a container built.</summary>
    public class ContainerRunner : IDisposable
    {
        private readonly DiContainer container;

        public ContainerRunner(DiContainer container)
        {
            this.container = container;
        }

        /// <summary>After installation: creates the NonLazy roots and runs each IInitializable once.</summary>
        public void Initialize()
        {
            container.ResolveRoots();
            foreach (var resolved in container.ResolveAll<IInitializable>())
                resolved.Initialize();
        }

        public void Tick()
        {
            foreach (var tickable in container.AllInstances.OfType<ITickable>().ToList())
                tickable.Tick();
        }

        public void Dispose()
        {
            var all = container.AllInstances.ToList();
            foreach (var disposable in all.OfType<IDisposable>().Reverse())
                disposable.Dispose();
            foreach (var disposable in all.OfType<ILateDisposable>().Reverse())
                disposable.LateDispose();
        }
    }

    public class SceneContext : UnityEngine.MonoBehaviour
    {
        public DiContainer Container { get; } = new DiContainer();
    }

    public class SceneContextRegistry
    {
        private readonly List<SceneContext> contexts = new List<SceneContext>();

        public IEnumerable<SceneContext> SceneContexts => contexts;

        public void Add(SceneContext context) => contexts.Add(context);

        public void Remove(SceneContext context) => contexts.Remove(context);
    }
}
