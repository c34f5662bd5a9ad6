/*
 * Supplies the current user id and an event that carries changed ids.
 */
using System;

namespace TellaRel
{
    public interface IUserIdProvider
    {
        event Action<string> OnUserIdModified;
        string GetUserId();
    }
}
