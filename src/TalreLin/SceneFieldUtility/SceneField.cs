using System;
using UnityEngine;

namespace TalreLin.SceneFieldUtility
{
    /// <summary>
    /// A scene chosen in the inspector, kept by name.
    /// </summary>
    [Serializable]
    public class SceneField
    {
        [SerializeField] private string sceneName;

        public string SceneName => sceneName;

        public static implicit operator string(SceneField sceneField) => sceneField.sceneName;
    }
}
