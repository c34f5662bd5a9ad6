/*
 * Keeps a profile's nickname and groups in step with the user backend. Profile updates raised
 * outside Pull set needsPush. Each synchronization pass first pushes the nickname if needed, then
 * pulls student info and groups and writes them into the profile. Pull and the update handler
 * share the syncing flag. The handler is subscribed in the constructor and removed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using TalreLin.AccountServices.Login;
using TalreLin.AccountServices.Login.Controllers;
using Ralvania.Profiles;
using Ralvania.Profiles.Synchronization;
using Ralvania.Synchronization;
using UnityEngine;
using UserBackend.Student;
using VALROVIA.Backend;
using VALROVIA.Backend.UserBackend;
using IInternalProfile = Ralvania.Profiles.IInternalProfile;

namespace TalreLin.AccountServices.Profiles.Synchronization {
public class ProfileUserBackendSynchronizer : SynchronizerBase<IProfile> {
	private IProfile Profile => Entity;

	private readonly IProfileManager profileManager;
	private readonly ILoginAccessController loginAccessController;
	private readonly IStudentService studentService;
	private readonly IGroupService groupService;
	private readonly IUserTypeManager userTypeManager;
	private bool syncing;
	/// <summary>
	/// Cleared just before the push is awaited, so a profile update that arrives during the push
	/// schedules another push on the next pass.
	/// </summary>
	private bool needsPush;

	public ProfileUserBackendSynchronizer(IProfile profile, IProfileManager profileManager,
		ILoginAccessController loginAccessController,
		IUserTypeManager userTypeManager,
		IStudentService studentService,
		IGroupService groupService,
		IEnumerable<ISynchronizationTrigger> synchronizationTriggers)
		: base(profile, synchronizationTriggers) {
		this.profileManager = profileManager;
		this.loginAccessController = loginAccessController;
		this.userTypeManager = userTypeManager;
		this.studentService = studentService;
		this.groupService = groupService;
		((IInternalProfile) profile).onInternalUpdate += OnUpdated;
	}

	public override void Dispose() {
		((IInternalProfile) Profile).onInternalUpdate -= OnUpdated;
		base.Dispose();
	}

	private void OnUpdated(IProfile profile) {
		// Updates made by Pull itself bring the backend's values and are not pushed back.
		if (!syncing) {
			needsPush = true;
		}
	}

	protected override async UniTask<SynchronizationState> SynchronizeState(SynchronizationState state, int requestId,
		CancellationToken cancellationToken) {
		try {
			// For a Readable request, the pass is rerun with the state recorded in Fault.
			if (state is SynchronizationState.Readable) {
				return await SynchronizeState(Fault!.State, requestId, cancellationToken);
			}

			if (needsPush) {
				needsPush = false;
				await Push(cancellationToken);
			}

			// Pull always runs after any push, so the profile ends the pass holding the backend's
			// values.
			await Pull(cancellationToken);
			return SynchronizationState.Synchronized;
		}
		catch (BackendExceptionBase exception) {
			if (state is SynchronizationState.Readable) {
				throw new ProfileSynchronizationException(Profile,
					new SynchronizationException(Fault?.State ?? SynchronizationState.Faulty, exception));
			}

			throw new ProfileSynchronizationException(Profile, new SynchronizationException(state, exception));
		}
	}

	private async UniTask Pull(CancellationToken cancellationToken) {
		try {
			var oldName = Profile.Nickname;

			// Important: We run multiple web requests in the background to completion,
			// even if none has been awaited before.
			var getGroupsInfo = groupService.GetGroupsInfo(cancellationToken);
			// Teachers and parents fetch the student by profile id. Other user types reuse the
			// logged-in user as student info, which is null when that user is not a
			// UserStudentInfo.
			var userType = userTypeManager.UserType;

			(UserStudentInfo userStudentInfo, GroupInfo[] groups) = await UniTask.WhenAll(
				userType == UserType.Teacher || userType == UserType.Parent
					? studentService.GetStudent(Profile.Id, cancellationToken)
					: UniTask.FromResult(loginAccessController.CurrentUser as UserStudentInfo),
				getGroupsInfo);

			// Set only after both requests finish, so the profile changes below are not marked for
			// push. Groups depend on the user type: teachers and parents keep only groups that
			// list this profile's id, temporary users take every group, and others keep their
			// current groups.
			syncing = true;

			// We modify the current profile directly here, because the .Import method replaces the current profile metadata with the imported one.
			Profile.SetGroups(
				userType is UserType.Teacher or UserType.Parent ?
					groups.Where(g => g.Profiles.Any(p => p.Id == Profile.Id)) :
					userType switch {
						UserType.TemporaryUser => groups,
						_ => Profile.GetGroups(),
					}
				);
			// The nickname is always overwritten from the backend, but the manager is only told
			// when the name actually changed.
			Profile.Nickname = userStudentInfo.UserName;

			if (userStudentInfo.UserName != oldName) {
				if (profileManager.Contains(Profile)) {
					profileManager.Update(Profile);
				} else {
					// Bug fix: if this message appears we should find the underlying error.
					Debug.LogException(new InvalidOperationException($"BugFix: synchronizing not contained {Profile}"));
				}
			}
		}
		finally {
			// Reset in finally, so a failed pull does not leave later profile updates ignored.
			syncing = false;
		}
	}

	/// <summary>
	/// Only the profile id and nickname are sent; groups are never pushed.
	/// </summary>
	private async UniTask Push(CancellationToken cancellationToken) =>
		await studentService.UpdateStudent(new UserStudentInfo(Profile.Id, Profile.Nickname), cancellationToken);
}
}
