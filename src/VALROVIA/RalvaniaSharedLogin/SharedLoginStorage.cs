/*
 * Shared-login storage that keeps no data: reading logs an exception outside the editor and
 * returns an empty string, and writing does nothing.
 */
using System;
using UnityEngine;

namespace VALROVIA.RalvaniaSharedLogin
{
	public class SharedLoginStorage : ISharedLoginStorage
	{
		private const string iosStorageKey = "login";
		private const string accessGroup = "group.com.ralvania.shared";

		public string GetUsersListJson()
		{
			if (!Application.isEditor)
			{
				Debug.LogException(new Exception("Secure Storage not implemented on this platform"));
			}

			return "";
		}

		public void SetUsersListJson(string jsonString)
		{
		}
	}
}
