/*
 * Adds a manager extension that requests the benefits dialog and returns its single-choice result
 * stream.
 */
using System;
using TellaRel.UserDialogSystem;

namespace TellaRel.Login
{
	public static class AuthenticationBenefitsDialogExtension
	{
		public static IObservable<AuthenticationBenefitsDialogResult> RequestAuthenticationBenefits(this IUserDialogManager manager)
		{
			// Null parameters are passed because the dialog never reads them.
			return manager.Request<AuthenticationBenefitsDialogResult>(null);
		}
	}
}
