/*
 * Declares a single awaitable animation, returned as a Cysharp UniTask.
 */
using Cysharp.Threading.Tasks;

namespace TalreLin.Zenject.SceneContextHierarchy
{
    public interface ISceneLoaderAnimation
    {
        UniTask Animate();
    }
}
