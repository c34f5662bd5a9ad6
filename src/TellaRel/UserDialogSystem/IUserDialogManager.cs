using System;
using System.Collections.Generic;

namespace TellaRel.UserDialogSystem
{
    public interface IUserDialogManager : IDisposable
    {
        /// <summary>
        /// Starts a new request to the manager. If a provider is found for the type it will be displayed and the returned observable can be listened to
        /// for the users choice. If there is no provider provided with the expected type, a NotImplementedException will be thrown.
        /// </summary>
        /// <typeparam name="T">The type of response the manager should return. This maps to the provider to use for the request.</typeparam>
        /// <param name="parameters">Any parameters that should be passed along. Unique to each different provider. Will be stored on the provider.</param>
        /// <returns>An observable that contains the response of the request. The observable will end either with an OnNext of T or with an OnError.</returns>
        IObservable<T> Request<T>(Dictionary<string, object> parameters);

        void DestroyAllRequests();

        /// <summary>
        /// Number of requests currently open.
        /// </summary>
        int RequestCount { get; }

        void AddProvider(IUserDialogProvider provider);
        void RemoveProvider(IUserDialogProvider provider);

        bool HasProvider(IUserDialogProvider provider);
    }
}
