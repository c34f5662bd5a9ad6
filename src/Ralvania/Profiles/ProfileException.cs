using System;

namespace Ralvania.Profiles
{
    /// <summary>
    /// A failure about one profile; the message's {0} names it.
    /// </summary>
    public class ProfileException : Exception
    {
        public ProfileException(IProfile profile, string message, Exception innerException = null) : base(string.Format(message, profile), innerException)
        {
            Profile = profile;
        }

        public IProfile Profile { get; }
    }
}
