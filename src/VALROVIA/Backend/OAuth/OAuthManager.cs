/*
 * Runs sign-in as an OAuth authorization-code exchange. Authorize opens the authorization page,
 * waits for the deep link that returns to the redirect uri, checks its state and code, and trades
 * the code for tokens. Refresh, ExchangeToken and Authorize all end in RequestToken, which posts a
 * form to the token endpoint and stores the result in CurrentToken; Logout clears it.
 * OAuthRxManager wraps each call in an observable whose disposal cancels the call and whose HTTP
 * errors are translated for the app's error handling.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UniRx;
using UnityEngine;
using VALROVIA.Backend.Browser;

namespace VALROVIA.Backend.OAuth
{
    /// <summary>
    /// OAuth 2 client: the authorization-code flow through a browser whose redirect comes back
    /// as a deep link, token refresh and logout.
    /// </summary>
    public class OAuthManager
    {
        private OAuthSettings settings = new OAuthSettings();
        /// <summary>
        /// Cancels the redirect wait of the authorization in progress, and is null when no
        /// authorization is waiting.
        /// </summary>
        private Action cancelPending;

        /// <summary>Headers sent with every request to the OAuth server.</summary>
        public Dictionary<string, string> AdditionalHeadersParameters { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Replaced by each token response, read by Refresh, and set to null by Logout.
        /// </summary>
        public AuthorizationToken CurrentToken { get; set; }

        public OAuthSettings Settings => settings;

        public void OverrideSettings(OAuthSettings newSettings)
        {
            settings = newSettings;
        }

        /// <summary>
        /// Opens the authorization endpoint in the browser, waits for the redirect to the app and
        /// exchanges its code for tokens.
        /// </summary>
        public async UniTask<AuthorizationToken> Authorize(IBrowser browser, bool fullscreen, CancellationToken cancellationToken = default)
        {
            // Cancels any earlier authorization that is still waiting, so its await ends with
            // cancellation.
            Cancel();
            // A random 32-hex-digit value is sent with the request and must come back unchanged,
            // which ties the redirect to this request.
            var state = Guid.NewGuid().ToString("N");
            var redirect = new UniTaskCompletionSource<string>();
            Action<string> onDeepLink = url =>
            {
                // Deep links for other addresses are ignored. The prefix check is
                // case-insensitive, and only the first match completes the wait.
                if (url.StartsWith(settings.redirectUri, StringComparison.OrdinalIgnoreCase)) redirect.TrySetResult(url);
            };
            cancelPending = () => redirect.TrySetCanceled();
            Application.deepLinkActivated += onDeepLink;
            try
            {
                var endpoint = settings.authorizationEndpoint;
                // The endpoint may already carry a query, hence the choice of & or ?; Query
                // escapes each value and drops nulls.
                browser.OpenURL(endpoint + (endpoint.Contains("?") ? "&" : "?") + BackendRequest.Query(
                    ("response_type", "code"), ("client_id", settings.clientId), ("redirect_uri", settings.redirectUri), ("state", state)), true, fullscreen);
                string url;
                // Disposing the registration after the await stops a later cancellation from
                // touching the finished source.
                using (cancellationToken.Register(() => redirect.TrySetCanceled()))
                {
                    url = await redirect.Task;
                }
                browser.Dismiss();
                var query = ParseQuery(url);
                // The checks run in order: an error parameter wins, then a missing or different
                // state, then a missing code.
                if (query.TryGetValue("error", out var error)) throw new OAuthException(error);
                if (!query.TryGetValue("state", out var returnedState) || returnedState != state) throw new OAuthException("state mismatch");
                if (!query.TryGetValue("code", out var code)) throw new OAuthException("no authorization code");
                return await RequestToken(cancellationToken, ("grant_type", "authorization_code"), ("code", code), ("redirect_uri", settings.redirectUri), ("client_id", settings.clientId));
            }
            finally
            {
                // Runs whether the flow succeeded, failed or was cancelled, so the handler is
                // always unhooked.
                Application.deepLinkActivated -= onDeepLink;
                cancelPending = null;
            }
        }

        /// <summary>Ends a pending authorization.</summary>
        public void Cancel() => cancelPending?.Invoke();

        public UniTask<AuthorizationToken> Refresh(CancellationToken cancellationToken = default)
        {
            // This throws when called rather than through the returned task, because the method is
            // not async.
            if (CurrentToken == null || string.IsNullOrEmpty(CurrentToken.refresh_token)) throw new OAuthException("no refresh token");
            return RequestToken(cancellationToken, ("grant_type", "refresh_token"), ("refresh_token", CurrentToken.refresh_token), ("client_id", settings.clientId));
        }

        /// <summary>Tokens for a user whose id token and device secret another app shared.</summary>
        public UniTask<AuthorizationToken> ExchangeToken(string idToken, string deviceSecret, string clientId, CancellationToken cancellationToken = default)
            => RequestToken(cancellationToken, ("grant_type", "urn:ietf:params:oauth:grant-type:token-exchange"), ("subject_token", idToken), ("device_secret", deviceSecret), ("client_id", clientId));

        public async UniTask Logout(CancellationToken cancellationToken = default)
        {
            // The local token is dropped before the server call, so it stays cleared if that call
            // fails or is cancelled. With no token or no logout endpoint, no call is made.
            var token = CurrentToken;
            CurrentToken = null;
            if (token != null && !string.IsNullOrEmpty(settings.logoutEndpoint))
            {
                await BackendRequest.SendAsync(BackendRequest.Create("POST", settings.logoutEndpoint, token.access_token, "", "application/x-www-form-urlencoded", AdditionalHeadersParameters), cancellationToken);
            }
        }

        private async UniTask<AuthorizationToken> RequestToken(CancellationToken cancellationToken, params (string, string)[] form)
        {
            // No bearer token goes to the token endpoint; the grant travels as a form body.
            var text = await BackendRequest.SendAsync(BackendRequest.Create("POST", settings.tokenEndpoint, null, BackendRequest.Query(form), "application/x-www-form-urlencoded", AdditionalHeadersParameters), cancellationToken);
            var token = JsonUtility.FromJson<AuthorizationToken>(text);
            // Refreshing a token from itself keeps its fields and only stamps issued_at with the
            // current time when the response carried none, so IsExpired and ExpiresAt work.
            token.Refresh(token);
            CurrentToken = token;
            return token;
        }

        private static Dictionary<string, string> ParseQuery(string url)
        {
            var result = new Dictionary<string, string>();
            var start = url.IndexOf('?');
            if (start < 0) return result;
            foreach (var pair in url.Substring(start + 1).Split('&'))
            {
                var parts = pair.Split(new[] { '=' }, 2);
                result[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
            }
            return result;
        }
    }

    public class OAuthException : Exception
    {
        public OAuthException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The OAuth client as observables.
    /// </summary>
    [Serializable]
    public class OAuthRxManager
    {
        /// <summary>
        /// All four observables drive this one manager, so they share its settings and
        /// CurrentToken.
        /// </summary>
        public OAuthManager BaseManager { get; } = new OAuthManager();

        public IObservable<AuthorizationToken> Authorize(IBrowser browser, bool fullscreen)
            => Observable.Create<AuthorizationToken>(observer => Forward(ct => BaseManager.Authorize(browser, fullscreen, ct), observer));

        public IObservable<AuthorizationToken> Refresh()
            => Observable.Create<AuthorizationToken>(observer => Forward(BaseManager.Refresh, observer));

        public IObservable<AuthorizationToken> ExchangeToken(string idToken, string deviceSecret, string clientId)
            => Observable.Create<AuthorizationToken>(observer => Forward(ct => BaseManager.ExchangeToken(idToken, deviceSecret, clientId, ct), observer));

        public IObservable<string> Logout()
            => Observable.Create<string>(observer => Forward(async ct =>
            {
                await BaseManager.Logout(ct);
                return "logged out";
            }, observer));

        /// <summary>
        /// The call starts on subscription. Disposing the subscription cancels its token, and a
        /// failure after that is not reported.
        /// </summary>
        private static IDisposable Forward<T>(Func<CancellationToken, UniTask<T>> call, IObserver<T> observer)
        {
            var cancel = new CancellationTokenSource();
            Run().Forget();
            return Disposable.Create(cancel.Cancel);

            async UniTask Run()
            {
                T result;
                try
                {
                    result = await call(cancel.Token);
                }
                catch (Exception e)
                {
                    if (!cancel.IsCancellationRequested) observer.OnError(Translate(e));
                    return;
                }
                observer.OnNext(result);
                observer.OnCompleted();
            }
        }

        /// <summary>HTTP failures surface as UniRx's WebRequestErrorException, as the app's error paths expect.</summary>
        internal static Exception Translate(Exception e)
            => e is UnityWebRequestException web ? new WebRequestErrorException(web.UnityWebRequest) : e;
    }
}
