// Stand-in for Zenject's factories, MonoInstaller, ScriptableObjectInstaller and the prefab
// sub-container binding that AccountServices calls.
using System;
using System.Linq;
using UnityEngine;

namespace Zenject
{
    public interface IFactory<in TParam1, out TValue>
    {
        TValue Create(TParam1 param);
    }

    public abstract class PlaceholderFactoryBase
    {
        internal Func<object, object> creator;
    }

    /// <summary>A factory whose making is chosen by its binding.</summary>
    public class PlaceholderFactory<TParam1, TValue> : PlaceholderFactoryBase, IFactory<TParam1, TValue>
    {
        public virtual TValue Create(TParam1 param) => (TValue)creator(param);
    }

    public abstract class MonoInstaller : MonoBehaviour, IInstaller
    {
        [Inject]
        private DiContainer container;

        protected DiContainer Container => container;

        public abstract void InstallBindings();
    }

    public abstract class ScriptableObjectInstaller : ScriptableObject, IInstaller
    {
        [Inject]
        private DiContainer container;

        protected DiContainer Container => container;

        public abstract void InstallBindings();
    }

    public class FactoryBinder<TParam1, TValue, TFactory> where TFactory : PlaceholderFactory<TParam1, TValue>, new()
    {
        private readonly DiContainer container;

        internal FactoryBinder(DiContainer container)
        {
            this.container = container;
        }

        public SubContainerBinder<TParam1, TValue, TFactory> FromSubContainerResolve() => new SubContainerBinder<TParam1, TValue, TFactory>(container);
    }

    public class SubContainerBinder<TParam1, TValue, TFactory> where TFactory : PlaceholderFactory<TParam1, TValue>, new()
    {
        private readonly DiContainer container;

        internal SubContainerBinder(DiContainer container)
        {
            this.container = container;
        }

        /// <summary>
        /// Each Create copies the prefab and gives it a container of its own, holding the argument
        /// (by its runtime type too) and the copy's components, installs TInstaller into it and
        /// resolves the value from it.
        /// </summary>
        public ScopeConcreteIdArgConditionCopyNonLazyBinder ByNewPrefabInstaller<TInstaller>(UnityEngine.Object prefab) where TInstaller : InstallerBase
        {
            // The factory is made with new and bound as a ready instance, so no container ever
            // injects it; in Zenject the container itself creates and injects the factory it
            // binds.
            var factory = new TFactory { creator = param => CreateFromPrefab<TInstaller>(prefab, param) };
            return container.BindInstance(factory);
        }

        private object CreateFromPrefab<TInstaller>(UnityEngine.Object prefab, object param) where TInstaller : InstallerBase
        {
            var copy = UnityEngine.Object.Instantiate(prefab as GameObject ?? ((Component)prefab).gameObject);
            var sub = new DiContainer(container);
            sub.Bind(new[] { typeof(TParam1), param.GetType() }.Distinct().ToArray()).FromInstance(param);
            var components = copy.GetComponentsInChildren<Component>(true);
            foreach (var component in components.Where(c => !(c is Transform)))
                sub.Bind(component.GetType().GetInterfaces().Append(component.GetType()).ToArray()).FromInstance(component);
            sub.Instantiate<TInstaller>().InstallBindings();
            foreach (var component in components) sub.Inject(component);
            new ContainerRunner(sub).Initialize();
            return sub.Resolve<TValue>();
        }
    }
}
