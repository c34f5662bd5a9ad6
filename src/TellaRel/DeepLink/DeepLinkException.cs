/*
 * Exception type for deep-link errors; it carries only a message.
 */
using System;

namespace TellaRel.DeepLink
{
    public class DeepLinkException : Exception
    {
        public DeepLinkException(string message) : base(message) { }
    }
}
