using System;
using System.Globalization;

namespace VALROVIA.Backend.OAuth
{
    /// <summary>
    /// The tokens an OAuth server issued, with the time they were issued; serialized with the
    /// session, so its state is in public fields named as the server's JSON names them.
    /// </summary>
    [Serializable]
    public class AuthorizationToken
    {
        public string access_token;
        public string refresh_token;
        public string id_token;
        public string device_secret;
        public string token_type;
        public long expires_in;
        public string issued_at;

        public string AccessToken => access_token;

        public DateTime IssuedAt
        {
            get => IssuedAtIsNull() ? DateTime.MinValue : DateTime.Parse(issued_at, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            set => issued_at = value.ToString("o", CultureInfo.InvariantCulture);
        }

        public bool IssuedAtIsNull() => string.IsNullOrEmpty(issued_at);

        public DateTime ExpiresAt => IssuedAt.AddSeconds(expires_in);

        /// <summary>
        /// True once the access token's lifetime has passed since it was issued.
        /// </summary>
        public bool IsExpired => IssuedAtIsNull() || DateTime.Now >= ExpiresAt;

        /// <summary>
        /// Takes the given token's values; a token with no issue time counts as issued now.
        /// </summary>
        public void Refresh(AuthorizationToken token)
        {
            access_token = token.access_token;
            refresh_token = string.IsNullOrEmpty(token.refresh_token) ? refresh_token : token.refresh_token;
            id_token = string.IsNullOrEmpty(token.id_token) ? id_token : token.id_token;
            device_secret = string.IsNullOrEmpty(token.device_secret) ? device_secret : token.device_secret;
            token_type = token.token_type;
            expires_in = token.expires_in;
            issued_at = token.IssuedAtIsNull() ? DateTime.Now.ToString("o", CultureInfo.InvariantCulture) : token.issued_at;
        }
    }
}
