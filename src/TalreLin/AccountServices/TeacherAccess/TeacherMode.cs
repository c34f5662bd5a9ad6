using System;
using System.Collections.Generic;
using UnityEngine;

namespace TalreLin.AccountServices.TeacherAccess
{
    /// <summary>
    /// Whether teacher mode is on, and the code challenge that turns it on: the teacher types the
    /// code of the numbered entry of their list that the app asks for.
    /// </summary>
    public class TeacherMode
    {
        [Serializable]
        public class Settings
        {
            public List<int> codes = new List<int>();
        }

        private readonly Settings settings;
        private bool active;
        private int codeIndex;

        public event Action onTeacherCodeChanged;

        public TeacherMode(Settings settings)
        {
            this.settings = settings;
            NextCode();
        }

        /// <summary>Turning it off asks for another code next time.</summary>
        public bool Active
        {
            get => active;
            set
            {
                if (active == value) return;
                active = value;
                if (!active) NextCode();
            }
        }

        public bool CheckCode(int code) => settings.codes.Count > 0 && settings.codes[codeIndex] == code;

        /// <summary>The entry asked for, counted from 1.</summary>
        public string GetHumanizedCodeIndex() => (codeIndex + 1).ToString();

        private void NextCode()
        {
            codeIndex = settings.codes.Count == 0 ? 0 : UnityEngine.Random.Range(0, settings.codes.Count);
            onTeacherCodeChanged?.Invoke();
        }
    }

    /// <summary>
    /// A place in the app that asked for teacher access.
    /// </summary>
    public class TeacherAccessContext
    {
    }
}
