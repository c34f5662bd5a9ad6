/*
 * Lets a ScriptableObject asset stand in for an injected IDataStorageManager. Calls are forwarded
 * to the current implementation, and its change and persist events are raised again from the
 * asset's own events. Listeners subscribed to the asset stay attached when the implementation is
 * replaced, since only the asset's handlers move to the new one.
 */
using System;
using VALROVIA.Persistence;
using UnityEngine;
using Zenject;

namespace TalreLin.AccountServices.Storage
{
   [CreateAssetMenu(menuName = "TalreLin/Account Services/Storage/Create DataStorageManagerScriptableProxy",
      fileName = nameof(DataStorageManagerScriptableProxy))]
   public class DataStorageManagerScriptableProxy : ScriptableObject, IDataStorageManager, IDisposable
   {
      [Inject]
      public IDataStorageManager Implementation
      {
         get { return this.implementation; }
         set
         {
            // Unhooks from the previous implementation first, so the asset's handlers are never
            // attached to two managers; assigning null leaves the proxy forwarding nothing.
            Dispose();
            implementation = value;
            if (implementation == null)
            {
               return;
            }

            implementation.onDataModelPersisted += this.OnDataModelPersisted;
            implementation.onDataModelChanged += this.OnDataModelChanged;
         }
      }

      private void OnDataModelChanged(string id, IFullDataStorage dataStorage)
      {
         onDataModelChanged?.Invoke(id, dataStorage);
      }

      private void OnDataModelPersisted(string id, IFullDataStorage dataStorage)
      {
         onDataModelPersisted?.Invoke(id, dataStorage);
      }

      private IDataStorageManager implementation;

      public void SetEnabled(string id, bool enabled)
      {
         // With no implementation, the setters and PersistChanges do nothing and Get returns null.
         this.Implementation?.SetEnabled(id, enabled);
      }

      public void SetDirty(string id, bool dirty)
      {
         this.Implementation?.SetDirty(id, dirty);
      }

      public void PersistChanges()
      {
         this.Implementation?.PersistChanges();
      }

      public IFullDataStorage Get(string id)
      {
         return this.Implementation?.Get(id);
      }

      public event Action<string, IFullDataStorage> onDataModelChanged;
      public event Action<string, IFullDataStorage> onDataModelPersisted;

      public void Dispose()
      {
         if (this.implementation == null)
         {
            return;
         }

         this.implementation.onDataModelPersisted -= this.OnDataModelPersisted;
         this.implementation.onDataModelChanged -= this.OnDataModelChanged;
      }
   }
}
