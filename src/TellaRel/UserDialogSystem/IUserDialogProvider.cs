/*
 * Providers state their RequestType; the generic form answers a request's parameters with an
 * observable of T.
 */
using System;
using System.Collections.Generic;

namespace TellaRel.UserDialogSystem
{
    public interface IUserDialogProvider
    {
        Type RequestType { get; }
    }

    public interface IUserDialogProvider<T> : IUserDialogProvider
    {
        IObservable<T> Request(Dictionary<string, object> parameters);
    }
}
