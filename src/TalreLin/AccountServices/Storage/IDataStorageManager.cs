/*
 * Manages data storages by string id, with per-id enabled and dirty flags, a call to persist
 * changes, and events that report an id and its storage on change and on persistence.
 */
using System;
using VALROVIA.Persistence;

namespace TalreLin.AccountServices.Storage
{
    public interface IDataStorageManager
    {
        event Action<string, IFullDataStorage> onDataModelChanged;
        event Action<string, IFullDataStorage> onDataModelPersisted;
        void SetEnabled(string id, bool enabled);
        void SetDirty(string id, bool dirty);
        void PersistChanges();
        IFullDataStorage Get(string id);
    }
}
