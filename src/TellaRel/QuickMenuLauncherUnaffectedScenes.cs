/*
 * An asset holding extra scene names that the quick game menu launcher treats as exempt from
 * opening the menu on resume.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TellaRel
{
    [CreateAssetMenu(fileName = "QuickMenuLauncherUnaffectedScenes", menuName = "Ralvania/QuickMenuLauncherUnaffectedScenes")]
    public class QuickMenuLauncherUnaffectedScenes : ScriptableObject
    {
        [SerializeField]
        public List<string> scenes;
    }
}
