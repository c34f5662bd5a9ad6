/*
 * Declares an asynchronous contract for loading and unloading scenes through Zenject, exposing a
 * scene context and registry alongside it.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zenject;
using Object = UnityEngine.Object;

namespace TalreLin.Zenject.SceneContextHierarchy
{
    public interface ISceneContextLoader
    {
        SceneContext Context { get; }
        SceneContextRegistry Registry { get; }
        /// <summary>
        /// Optional arguments default to LoadSceneRelationship.None and null callbacks; the result
        /// is itself a loader.
        /// </summary>
        UniTask<ISceneContextLoader> LoadSceneAsync(string sceneName, LoadSceneParameters parameters, LoadSceneRelationship relationship = LoadSceneRelationship.None, Action<DiContainer> extraBindings = null, Action<DiContainer> extraBindingsLate = null, Action<AsyncOperation> customOperation = null);
        UniTask UnloadSceneAsync(string sceneName);
        /// <summary>
        /// Overload that forwards Unity's UnloadSceneOptions.
        /// </summary>
        UniTask UnloadSceneAsync(string sceneName, UnloadSceneOptions unloadSceneOptions);
    }
}
