/*
 * Adds a manager extension that requests the non-subscriber choices dialog and returns an
 * observable of the user's choice.
 */
using System;
using TellaRel.UserDialogSystem;

namespace TellaRel.Login
{
	public static class AuthenticationChoicesNonSubscriberDialogExtension
	{
		public static IObservable<AuthenticationChoicesNonSubscriberDialogResult> RequestAuthenticationChoicesNonSubscriber(this IUserDialogManager manager)
		{
			// Null is passed because the dialog does not read request parameters.
			return manager.Request<AuthenticationChoicesNonSubscriberDialogResult>(null);
		}
	}
}
