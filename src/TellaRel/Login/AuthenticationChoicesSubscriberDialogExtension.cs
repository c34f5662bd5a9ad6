/*
 * Adds a manager extension that requests the subscriber choices dialog and returns an observable
 * of the selected option.
 */
using System;
using TellaRel.UserDialogSystem;

namespace TellaRel.Login
{
	public static class AuthenticationChoicesSubscriberDialogExtension
	{
		public static IObservable<AuthenticationChoicesSubscriberDialogResult> RequestAuthenticationChoicesSubscriber(this IUserDialogManager manager)
		{
			// Passes null because the dialog ignores request parameters.
			return manager.Request<AuthenticationChoicesSubscriberDialogResult>(null);
		}
	}
}
