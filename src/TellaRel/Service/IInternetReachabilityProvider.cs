/*
 * Reports whether the internet is currently reachable, as one read-only flag.
 */
namespace TellaRel.Service
{
    public interface IInternetReachabilityProvider
    {
        bool IsInternetReachable { get; }
    }
}
