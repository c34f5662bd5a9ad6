using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using TellaRel;
using UnityEngine;

namespace TalreLin.Transitions
{
    /// <summary>
    /// Runs an operation, such as a scene load, behind the transition screen.
    /// </summary>
    [CreateAssetMenu(fileName = "ScriptableSceneTransitioner", menuName = "TalreLin/ScriptableSceneTransitioner")]
    public class ScriptableSceneTransitioner : ScriptableObject
    {
        public void Transition(Func<CancellationToken, UniTask> operation)
        {
            SceneTransitioner.Start((token, progress) => operation(token));
        }
    }
}
