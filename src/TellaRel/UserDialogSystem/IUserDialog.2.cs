using System;
using System.Collections.Generic;
using valrovia.ViewSystem;

namespace TellaRel.UserDialogSystem
{
    /// <summary>
    /// Dialog that shows a request and returns the user's response.
    /// </summary>
    public interface IUserDialog<T> : IUserDialog
    {
        IObservable<T> DisplayRequest(Dictionary<string, object> parameters);
    }
}
