/*
 * Exposes the current OAuth AuthorizationToken as a read-only property.
 */
using VALROVIA.Backend.OAuth;

namespace TellaRel.Synchronization
{
    public interface IAuthorizationTokenProvider
    {
        AuthorizationToken AuthorizationToken { get; }
    }
}
