using System;

namespace VALROVIA.Backend.OAuth
{
    /// <summary>
    /// A user kept in the keystore shared by the maker's apps, with what lets another app sign
    /// them in.
    /// </summary>
    [Serializable]
    public class SharedLoginUser
    {
        public string username;
        public TellaRel.UserAvatar avatar;
        public SharedLoginOAuth oauth;
        public string uuid;
        public string environment;
    }

    [Serializable]
    public class SharedLoginOAuth
    {
        public long expires;
        public string device_secret;
        public string id_token;
    }

    [Serializable]
    public class SharedLoginUsersList
    {
        public SharedLoginUser[] users = new SharedLoginUser[0];
        public SharedLoginUser[] stubUsers = new SharedLoginUser[0];

        public int Count => users.Length;
    }
}
