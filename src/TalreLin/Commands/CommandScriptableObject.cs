using System;
using System.Threading;
using UnityEngine;

namespace TalreLin.Commands
{
    /// <summary>
    /// An action kept as an asset, run by whoever holds it.
    /// </summary>
    public abstract class CommandScriptableObject : ScriptableObject
    {
        public abstract void Execute(CancellationToken cancellationToken = default, IProgress<float> progress = null);
    }
}
