/*
 * Keeps the current SessionData and stores it as JSON under one storage key. The data is loaded on
 * construction and written back by Save. The session supplies the user id and authorization token,
 * and raises OnUserIdModified on load, when Save finds that the stored user id differs, and on
 * Delete. The constructor loads the data before any handler can attach, so calling Initialize
 * again reloads it and notifies attached handlers.
 */
using System;
using TellaRel.Synchronization;
using UnityEngine;
using VALROVIA.Backend.OAuth;
using VALROVIA.Persistence;

namespace TellaRel
{
    public class Session : IUserIdProvider, IAuthorizationTokenProvider
    {
        const string storageKey = nameof(Session);

        public event Action<string> OnUserIdModified;

        IDataStorage Storage { get; }
        public SessionData Data { get; private set; } = new SessionData();

        public Session(IDataStorage storage)
        {
            Storage = storage;
            Initialize();
        }

        public void Initialize()
        {
            Load();
        }

        void Load()
        {
            if (Storage.HasKey(storageKey))
            {
                // When the key is absent, Data keeps its current value, which is a fresh
                // SessionData on first use.
                var data = Storage.GetString(storageKey, "");
                Data = JsonUtility.FromJson<SessionData>(data);
                OnUserIdModified?.Invoke(Data.userId);
            }
        }

        public void Save()
        {
            bool hasModified = false;
            // Nothing stored yet counts as a change. Otherwise the stored user id is compared with
            // the current one, and two null ids count as unchanged.
            var data = Storage.GetString(storageKey, "");
            if (string.IsNullOrEmpty(data))
            {
                hasModified = true;
            }
            else 
            {
                var currentSessionData = JsonUtility.FromJson<SessionData>(data);
                hasModified = currentSessionData.userId != Data.userId;
            }

            if (hasModified)
            {
                // This passes GetUserId(), so an anonymous session reports defaultUserId, while
                // Load and Delete pass the raw userId.
                OnUserIdModified?.Invoke(GetUserId());
            }

            Storage.SetString(storageKey, JsonUtility.ToJson(Data));
            // Flushes PlayerPrefs to disk whatever storage implementation was written to.
            PlayerPrefs.Save();
        }

        public string GetUserId()
        {
            if (!string.IsNullOrEmpty(Data.userId)) {
                // Authenticated user
                return Data.userId;
            }
            else {
                // Anonymous user
                return Data.defaultUserId;
            }
        }

        public void Delete()
        {
            Data = new SessionData();
            // This clears every key in the storage, not just the session entry.
            Storage.DeleteAll();
            OnUserIdModified?.Invoke(Data.userId);
        }

        public AuthorizationToken AuthorizationToken => Data.token;

        public override string ToString()
        {
            return Data.ToString();
        }
    }
}
