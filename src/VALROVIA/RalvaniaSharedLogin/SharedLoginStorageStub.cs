/*
 * In-memory shared-login storage. The JSON passed to the constructor is returned by
 * GetUsersListJson until SetUsersListJson replaces it.
 */
using UnityEngine;

namespace VALROVIA.RalvaniaSharedLogin
{
	public class SharedLoginStorageStub : ISharedLoginStorage
	{
		/// <summary>
		/// Holds the current users-list JSON as given. It is never parsed or checked, so any
		/// string, null included, comes back unchanged.
		/// </summary>
		string status = "";

		private string singleUserJson =
			@"{
							""users"" : [
								{
								""username"" : ""demo_user"",
								""avatar"" : null,
								""oauth"" : {
									""expires"" : 1645057783000,
									""device_secret"" : ""<device-secret>"",
									""id_token"" : ""<id-token>""
								},
								""uuid"" : """"
								}
							],
							""stubUsers"" : [
							]
						}";

		public SharedLoginStorageStub(string sharedLoginJsonUsersList)
		{
			status = sharedLoginJsonUsersList;
		}
		
		public string GetUsersListJson()
		{
			return status;
		}

		public void SetUsersListJson(string jsonString)
		{
			// Replaces the stored text outright, with no merging of user lists.
			status = jsonString;
		}
	}
}
