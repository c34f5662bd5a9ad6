using System.Threading;
using Cysharp.Threading.Tasks;

namespace VALROVIA.Backend.Authenticator
{
    /// <summary>
    /// Gives the signed-in user's access token to the services that call the servers for them.
    /// </summary>
    public interface IAuthenticator
    {
        string AccessToken { get; }

        /// <summary>
        /// Gets a new access token when the current one was refused.
        /// </summary>
        UniTask<string> RefreshAccessToken(CancellationToken cancellationToken = default);
    }
}
