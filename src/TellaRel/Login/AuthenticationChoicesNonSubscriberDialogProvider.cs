/*
 * Empty subclass binding the generic dialog provider to the non-subscriber result type.
 */
using TellaRel.UserDialogSystem;

namespace TellaRel.Login
{
	public class AuthenticationChoicesNonSubscriberDialogProvider : UserDialogProvider<AuthenticationChoicesNonSubscriberDialogResult> { }
}
