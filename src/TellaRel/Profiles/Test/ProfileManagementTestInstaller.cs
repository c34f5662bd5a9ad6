/*
 * Builds the profile manager for the view controller on the same object, so the profile screens
 * can run against stub services. Awake picks one of two setups. With testPersistence it reads any
 * saved profile state from a DataPersistence store, optionally wiped first, and attaches a
 * ProfileManagerStorer to that store. Otherwise it builds the manager without a store. Both setups
 * pass only the enabled stubs to the service stub and assign the result to controller.Manager,
 * which Refresh on the controller reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Ralvania.Profiles;
using Ralvania.Profiles.Service;
using Ralvania.Profiles.Storage;
using Ralvania.Profiles.Synchronization;
using TellaRel.Profiles.View;
using UniRx;
using VALROVIA.Core;
using VALROVIA.Persistence;
using TalreLin.AccountServices.Profiles.Synchronization;

namespace TellaRel.Profiles.Test
{
	[RequireComponent(typeof(GameProfileManagementViewController))]
	public class ProfileManagementTestInstaller : MonoBehaviour
	{
		/// <summary>
		/// One inspector entry; clearing enabled leaves the profile out of the service stub without
		/// deleting the entry.
		/// </summary>
		[Serializable]
		public class ProfileStub
		{
			public Profile profile;
			public bool enabled = true;
		}

		[SerializeField]
		private bool testPersistence = false;

		[SerializeField]
		private bool clearPersistence = false;

		[SerializeField]
		private List<ProfileStub> profiles = default;

		void Awake()
		{
			var controller = GetComponent<GameProfileManagementViewController>();
			ISyncProfileManager manager = null;

			if (testPersistence)
			{
				var dataPersistence = new DataPersistence("GameProfileManagementTest");
				// Deleting before the read below means the manager starts with no saved profiles.
				if (clearPersistence)
				{
					dataPersistence.DeleteAll();
				}

				// When the storage key is absent, the manager starts from an empty sequence
				// instead of parsing JSON that isn't there.
				var profileList = dataPersistence.HasKey(ProfileManagerStorer.storageKey)
					? JsonUtility.FromJson<ProfileManagerState>(dataPersistence.GetString(ProfileManagerStorer.storageKey)).profiles
					: Enumerable.Empty<Profile>();

				manager = new SyncProfileManager(
					null,
					new ProfileManager(profileList), 
					new ProfileServiceStub(profiles.Where(p => p.enabled).Select(p => p.profile), .1f),
					new ProfileSynchronizerManager(new ProfileSynchronizerFactoryStub()));

				var storer = new ProfileManagerStorer("Profiles", manager, manager, dataPersistence);
				storer.Initialize();
			}
			else
			{
				manager = new SyncProfileManager(
					null,
					new ProfileManager(6),
					new ProfileServiceStub(profiles.Where(p => p.enabled).Select(p => p.profile), .1f),
					new ProfileSynchronizerManager(new ProfileSynchronizerFactoryStub()));
			}
			// Awake runs before Start, so Manager is in place before a Refresh started from the
			// controller's Start.
			controller.Manager = manager;
		}
	}
}
