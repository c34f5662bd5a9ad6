using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Values the build sets, such as BUILD_BUNDLE_ID; the asset is Resources "BuildEnv".
/// </summary>
[CreateAssetMenu(fileName = "BuildEnv", menuName = "TalreLin/BuildEnv")]
public class BuildEnv : ScriptableObject
{
    [Serializable]
    public class Pref
    {
        public string key;
        public string value;
    }

    [SerializeField] private List<Pref> prefs = new List<Pref>();

    private static BuildEnv loaded;

    public static BuildEnv instance => loaded ? loaded : loaded = Resources.Load<BuildEnv>("BuildEnv");

    /// <summary>The value the build set for the key; null when it set none.</summary>
    public string GetPref(string key) => prefs.Find(p => p.key == key)?.value;
}
