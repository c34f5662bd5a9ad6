using Zenject;

namespace TalreLin.AccountServices.Installers
{
    /// <summary>
    /// A scriptable installer whose bindings provide a T.
    /// </summary>
    public abstract class StandaloneScriptableInstaller<T> : ScriptableObjectInstaller
    {
    }
}
