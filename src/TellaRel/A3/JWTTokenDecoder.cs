using System;
using System.Text;
using Newtonsoft.Json.Linq;

namespace TellaRel.A3
{
    /// <summary>
    /// Reads claims from a JSON web token's payload; the signature is the server's to check.
    /// </summary>
    public static class JWTTokenDecoder
    {
        /// <summary>
        /// The token's subject, the id of the user it was issued to; null for a token that is not a JWT.
        /// </summary>
        public static string ExtractUserIDFromToken(string token)
        {
            var parts = token?.Split('.');
            if (parts == null || parts.Length < 2) return null;
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            try
            {
                return (string)JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)))["sub"];
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// The signed-in user may not use the app; Reason names the localized error shown.
    /// </summary>
    public class UserAccessException : Exception
    {
        public enum AccessFailure
        {
            Unknown,
            Unauthorized,
            NoAccess
        }

        public UserAccessException(AccessFailure reason, string message = null) : base(message ?? reason.ToString())
        {
            Reason = reason;
        }

        public AccessFailure Reason { get; }
    }
}
