/*
 * Extends AppItem with the icon, name, creator and new flag that AppButton shows on a tile.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TellaRel.StudentPass
{
    [Serializable]
    public class AppStudentPassItem : AppItem
    {
        public Sprite Icon;
        public string Name;
        public string Creator;
        public bool IsNew;

        public GridLayoutGroup GridLayoutGroup;
    }
}
