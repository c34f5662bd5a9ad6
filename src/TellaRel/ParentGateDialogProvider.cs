/*
 * Binds the parents' gate dialog result type to the dialog system and adds manager shortcuts that
 * request it with or without a closeButton parameter.
 */
using TellaRel.UserDialogSystem;
using System;
using System.Collections.Generic;

namespace TellaRel
{
	public class ParentsGateDialogProvider : UserDialogProvider<ParentsGateDialogResult>
	{
	}

	public static class ParentsGateDialogProviderExtension
	{
		public static IObservable<ParentsGateDialogResult> RequestParentsGateDialog(this IUserDialogManager manager)
		{
			return manager.Request<ParentsGateDialogResult>(null);
		}

		public static IObservable<ParentsGateDialogResult> RequestCancellableParentsGateDialog(
			this IUserDialogManager manager)
		{
			// ParentsGateDialog checks only that this key exists, not its value.
			return manager.Request<ParentsGateDialogResult>(new Dictionary<string, object>()
			{
				{ "closeButton", true }
			});
		}
	}
}
