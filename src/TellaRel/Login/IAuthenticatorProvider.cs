/*
 * Exposes an event that hands over an IAuthenticator once one is set.
 */
using System;
using VALROVIA.Backend.Authenticator;

namespace TellaRel.Login
{
    public interface IAuthenticatorProvider
    {
        event Action<IAuthenticator> OnAuthenticatorSet;
    }
}
