using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TellaRel
{
    /// <summary>
    /// Reads the parameters of the URL the app was launched with.
    /// </summary>
    public static class AppInfoUtility
    {
        public static bool IsLaunchParameterPresent(string name)
        {
            return Regex.IsMatch(Application.absoluteURL, "[?&]" + Regex.Escape(name) + "(=|&|$)");
        }

        /// <summary>
        /// The parameter's value, unescaped; null when the launch URL does not carry it.
        /// </summary>
        public static string ExtractLaunchParameter(string name)
        {
            var match = Regex.Match(Application.absoluteURL, "[?&]" + Regex.Escape(name) + "=([^&#]*)");
            return match.Success ? Uri.UnescapeDataString(match.Groups[1].Value) : null;
        }
    }
}
