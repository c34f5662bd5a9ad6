using System;
using valrovia.ViewSystem;

namespace TellaRel.UserDialogSystem
{
    /// <summary>
    /// Dialog view that says whether it is awaiting user input and whether it can be cancelled.
    /// </summary>
    public interface IUserDialog : IView, IDisposable
    {
        bool IsWaitingForUser { get; }
        bool Cancellable { get; }

    }
}
