using System;
using Zenject;

namespace TalreLin.Diagnostics.Logs
{
    /// <summary>
    /// The dispatcher's contract: add or remove appenders, plus initialize and dispose hooks.
    /// </summary>
    public interface IApplicationLogger : IInitializable, IDisposable
    {
        void Add(ILogAppender logAppender);

        void Remove(ILogAppender logAppender);
    }
}
