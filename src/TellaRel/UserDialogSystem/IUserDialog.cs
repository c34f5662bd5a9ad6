/*
 * Dialog views that can be disposed and report waiting and cancellable state; the generic form
 * displays a parameterised request answered by an observable of T.
 */
using System;
using System.Collections.Generic;
using valrovia.ViewSystem;

namespace TellaRel.UserDialogSystem
{
    public interface IUserDialog : IView, IDisposable
    {
        bool IsWaitingForUser { get; }
        bool Cancellable { get; }

    }

    public interface IUserDialog<T> : IUserDialog
    {
        IObservable<T> DisplayRequest(Dictionary<string, object> parameters);
    }
}
