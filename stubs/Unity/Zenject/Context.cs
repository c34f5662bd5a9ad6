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

    /// <summary>
    /// The scene's container: at Awake it installs its installers and injects the scene's scripts;
    /// it ticks at each frame and disposes when destroyed.
    /// </summary>
    public class SceneContext : UnityEngine.MonoBehaviour
    {
        public List<MonoInstaller> Installers = new List<MonoInstaller>();
        public List<ScriptableObjectInstaller> ScriptableObjectInstallers = new List<ScriptableObjectInstaller>();

        private ContainerRunner runner;

        public DiContainer Container { get; } = new DiContainer();

        private void Awake()
        {
            foreach (IInstaller installer in Installers.Cast<IInstaller>().Concat(ScriptableObjectInstallers))
            {
                Container.Inject(installer);
                installer.InstallBindings();
            }
            foreach (var root in gameObject.scene.GetRootGameObjects())
                foreach (var script in root.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true))
                    if (script != this && !(script is IInstaller))
                        Container.Inject(script);
            runner = new ContainerRunner(Container);
            runner.Initialize();
        }

        private void Update() => runner?.Tick();

        private void OnDestroy() => runner?.Dispose();
    }

    public class SceneContextRegistry
    {
    }
}
