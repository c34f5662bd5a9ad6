// Stand-in for Zenject's attributes, installers and lifecycle interfaces.
using System;

namespace Zenject
{
    /// <summary>
    /// This attribute carries no properties, unlike Zenject's, which takes Id, Optional and Source;
    /// this container matches by type alone.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Parameter)]
    public class InjectAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Parameter)]
    public class InjectOptionalAttribute : Attribute
    {
    }

    public interface IInitializable
    {
        void Initialize();
    }

    public interface ITickable
    {
        void Tick();
    }

    public interface ILateDisposable
    {
        void LateDispose();
    }

    public interface IInstaller
    {
        void InstallBindings();
    }

    public abstract class InstallerBase : IInstaller
    {
        [Inject]
        private DiContainer container;

        protected DiContainer Container => container;

        public abstract void InstallBindings();
    }

    public abstract class Installer<TDerived> : InstallerBase where TDerived : Installer<TDerived>
    {
        public static void Install(DiContainer container)
        {
            container.Instantiate<TDerived>().InstallBindings();
        }
    }

    public abstract class Installer<TParam1, TDerived> : InstallerBase where TDerived : Installer<TParam1, TDerived>
    {
        public static void Install(DiContainer container, TParam1 p1)
        {
            container.Instantiate<TDerived>(new object[] { p1 }).InstallBindings();
        }
    }
}
