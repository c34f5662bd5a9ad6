// Stand-in for the engine's UnityEngine.SceneManagement value types.
namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public enum LocalPhysicsMode
    {
        /// <summary>
        /// Unity's LocalPhysicsMode also has Physics2D and Physics3D; this stub has only None.
        /// </summary>
        None
    }

    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode;
        public LocalPhysicsMode localPhysicsMode;
    }

    public enum UnloadSceneOptions
    {
        None,
        UnloadAllEmbeddedSceneObjects
    }
}
