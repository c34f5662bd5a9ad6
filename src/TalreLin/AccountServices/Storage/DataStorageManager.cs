/*
 * Tracks a set of data storages under string ids, records which ones have unsaved changes, and
 * saves them at points chosen by Settings: listed scene loads and unloads, focus loss, pause,
 * quit, removal and disposal. Initialize hooks the scene and application events, then loads and
 * registers every injected storage, keyed by its ToString; storages can also be added and removed
 * later. A storage's OnDataChanged marks its entry dirty and raises onDataModelChanged.
 * PersistChanges saves each entry that is dirty and enabled, clears its flag and raises
 * onDataModelPersisted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TalreLin.AccountServices.Utilities.Quit;
using TalreLin.SceneFieldUtility;
using UniRx;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zenject;

namespace TalreLin.AccountServices.Storage
{
   using VALROVIA.Persistence;

   public class DataStorageManager : IInitializable, ILateDisposable, IDataStorageManager
   {
      [Serializable]
      public class Settings
      {
         public bool debug = false;
         /// <summary>
         /// Scenes whose unload triggers a save; with an empty list, unloads never trigger one.
         /// </summary>
         public List<SceneField> persistOnUnloadedScenes = new();
         public List<SceneField> persistOnLoadedScenes = new();
         public bool persistOnFocusLost = true;
         public bool persistOnPause = true;
         public bool persistOnQuit = true;
         public bool persistOnRemoval = true;
      }

      public event Action<string, IFullDataStorage> onDataModelChanged;
      public event Action<string, IFullDataStorage> onDataModelPersisted;

      private readonly Settings settings;
      private readonly IEnumerable<IFullDataStorage> storages;
      /// <summary>
      /// Entries keyed by id; each entry also keeps its own id, so a lookup by storage reference
      /// can still find the key to remove.
      /// </summary>
      private readonly Dictionary<string, DataStorageState> storageStateMap = new();
      private readonly CompositeDisposable subscriptions = new();

      public DataStorageManager(Settings settings, IEnumerable<IFullDataStorage> storages)
      {
         this.settings = settings;
         this.storages = storages;
      }

      private void DebugLog(string message)
      {
         if (this.settings.debug)
         {
            Debug.Log($"{this.GetType().Name}: {message}");
         }
      }

      private void DebugLogFormat(string message, params object[] args)
      {
         if (this.settings.debug)
         {
            Debug.LogFormat($"{this.GetType().Name}: {message}", args);
         }
      }

      public void Initialize()
      {
         this.DebugLog(nameof(Initialize));
         SceneManager.sceneUnloaded += this.OnSceneUnloaded;
         SceneManager.sceneLoaded += this.OnSceneLoaded;
         Observable.EveryApplicationPause().Subscribe(this.OnPause).AddTo(this.subscriptions);
         Observable.EveryApplicationFocus().Subscribe(this.OnApplicationFocus).AddTo(this.subscriptions);
         Observable.OnceApplicationQuit().Subscribe(this.OnApplicationQuit).AddTo(this.subscriptions);

         foreach (var storage in this.storages)
         {
            // The storage's ToString is its id here, so when two storages give the same text, the
            // second is neither loaded nor tracked.
            this.InitializeAndAdd(storage, storage.ToString());
         }
      }

      public void LateDispose()
      {
         this.DebugLog(nameof(LateDispose));
         SceneManager.sceneUnloaded -= this.OnSceneUnloaded;
         SceneManager.sceneLoaded -= this.OnSceneLoaded;
         this.subscriptions.Dispose();
         // The final save runs while the map is still full; clearing it first would leave nothing
         // to save.
         this.PersistChanges();
         foreach (var dataStorageState in this.storageStateMap.Values)
         {
            dataStorageState.storage.OnDataChanged -= this.OnDataModelChanged;
         }
         this.storageStateMap.Clear();
      }

      private void OnSceneUnloaded(Scene scene)
      {
         // All is true when no listed name matches, including when the list is empty, so only
         // listed scenes trigger a save; e.g. with a list holding Menu, unloading Menu saves and
         // unloading Game returns here.
         if (this.settings.persistOnUnloadedScenes.All(unloadScene => unloadScene.SceneName != scene.name))
         {
            return;
         }

         this.DebugLog($"{nameof(OnSceneUnloaded)}: {scene.name}");
         this.PersistChanges();
      }

      private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
      {
         if (this.settings.persistOnLoadedScenes.All(loadedScene => loadedScene.SceneName != scene.name))
         {
            return;
         }

         this.DebugLog($"{nameof(OnSceneLoaded)}: {scene.name}");
         this.PersistChanges();
      }

      public void InitializeAndAdd(IFullDataStorage dataStorage, string id)
      {
         Add(dataStorage, id, initialize: true);
      }

      /// <summary>
      /// A duplicate id is ignored: the storage is not loaded, stored or subscribed, and the first
      /// entry stays.
      /// </summary>
      public void Add(IFullDataStorage storage, string id, bool initialize = false)
      {
         if (!this.storageStateMap.ContainsKey(id))
         {
            if (initialize)
            {
               // Loading happens before the entry is added, so a load that rethrows leaves the
               // storage untracked.
               this.Initialize(storage);
            }

            // Add the tracking map for persisting and other purposes
            this.storageStateMap.Add(id, new DataStorageState {id = id, storage = storage});
            storage.OnDataChanged += this.OnDataModelChanged;
         }
      }

      private void Initialize(IFullDataStorage dataStorage)
      {
         try
         {
            dataStorage.Load();
         }
         // Not an exception, but we warn so we can track it
         catch (DirectoryNotFoundException)
         {
            // This handler and the file-not-found handler must come before the IOException
            // handler, since both types derive from IOException; after the warning, Add still
            // registers the storage.
            Debug.LogWarning(
               $"{nameof(DataStorageManager)}: dataStorage directory does not exist {dataStorage}");
         }
         // Not an exception, but we warn so we can track it
         catch (FileNotFoundException)
         {
            Debug.LogWarning(
               $"{nameof(DataStorageManager)}: dataStorage file does not exist {dataStorage}");
         }
         catch (InvalidOperationException exception)
         {
            // After logging, initialization returns normally and Add still registers the storage.
            Debug.LogError($"{nameof(DataStorageManager)}: Could not load dataStorage {dataStorage} \n {exception} \n Reset model.");
            Debug.LogException(exception);
         }
         // Something wrong with the parallel processing, retry the load for some number of seconds
         catch (IOException exception)
         {
            Debug.LogError($"{nameof(DataStorageManager)}: Could not load dataStorage {dataStorage} \n {exception} \n Retry loading.");
            // Blocks the calling thread for 5000 ms before the single retry.
            Thread.Sleep(5000);

            try
            {
               // Only an IOException from this retry is caught; any other exception from it
               // propagates, because the sibling handlers below do not cover exceptions thrown
               // inside this handler.
               dataStorage.Load();
            }
            catch (IOException ioException)
            {
               Debug.LogError($"{nameof(DataStorageManager)}: Could not load dataStorage {dataStorage}\n {ioException}");

               throw ioException;
            }
         }
         catch (Exception exception)
         {
            // Any other failure is wrapped and logged, the application is asked to quit, and the
            // wrapped exception is thrown so Add stops before registering the storage.
            var invalidOperationException = new InvalidOperationException(
               $"Unexpected storage initialization exception: {dataStorage}\nForce quit application\n{exception.Message}", exception);
            Debug.LogException(invalidOperationException);

            AppQuitUtility.Quit();

            throw invalidOperationException;
         }
      }

      public void Remove(IFullDataStorage dataStorage)
      {
         // The entry is found by reference, whatever id the storage was added under.
         var dataStorageState = this.storageStateMap.Values.FirstOrDefault(state => state.storage == dataStorage);
         if (dataStorageState != null)
         {
            this.DebugLog($"Removing storage {dataStorage}, changed {dataStorageState.changed}, persist on removal {this.settings.persistOnRemoval}");
            // Pending changes are saved first only when the entry is dirty and enabled and
            // persistOnRemoval is set; otherwise the storage leaves tracking unsaved.
            if (dataStorageState.changed && dataStorageState.enabled && this.settings.persistOnRemoval)
            {
               this.PersistChanges(dataStorageState);
            }

            dataStorage.OnDataChanged -= this.OnDataModelChanged;
            // The key comes from the entry, not from the caller, so this works for both Remove
            // overloads.
            this.storageStateMap.Remove(dataStorageState.id);
         }
      }

      public void Remove(string id)
      {
         if (!this.storageStateMap.TryGetValue(id, out DataStorageState dataStorageState))
         {
            return;
         }

         this.Remove(dataStorageState.storage);
      }

      public bool Contains(IFullDataStorage dataStorage)
        => this.storageStateMap.Any(pair => pair.Value.storage == dataStorage);

      public bool Contains(string id)
      {
         return this.storageStateMap.TryGetValue(id, out DataStorageState _);
      }

      public IFullDataStorage Get(string id)
      {
         if (!this.storageStateMap.TryGetValue(id, out DataStorageState dataStorageState))
         {
            return null;
         }

         return dataStorageState.storage;
      }

      public void Clear(string id)
      {
         if (this.storageStateMap.TryGetValue(id, out DataStorageState dataStorageState))
         {
            // Deletes the storage's data; this method leaves the dirty and enabled flags
            // unchanged, and an unknown id does nothing.
            dataStorageState.storage.DeleteAll();
         }
      }

      /// <summary>
      /// Sets the dirty flag by hand, ignoring unknown ids: false drops pending changes from the
      /// next save, true forces one.
      /// </summary>
      public void SetDirty(string id, bool changed)
      {
         if (this.storageStateMap.TryGetValue(id, out var dataStorageState))
         {
            dataStorageState.changed = changed;
         }
      }

      public bool IsDirty(string id)
      {
         return this.storageStateMap.TryGetValue(id, out var dataStorageState) && dataStorageState.changed;
      }

      /// <summary>
      /// A disabled entry still becomes dirty on change but is skipped by every save; once it is
      /// enabled again, the next save writes it if it is still dirty.
      /// </summary>
      public void SetEnabled(string id, bool enabled)
      {
         if (this.storageStateMap.TryGetValue(id, out DataStorageState dataStorageState))
         {
            dataStorageState.enabled = enabled;
         }
      }

      private void OnDataModelChanged(IFullDataStorage dataStorage)
      {
         this.DebugLog($"Storage Changed {dataStorage})");
         // A storage that is not in the map is ignored and raises no event.
         var dataStorageState = this.storageStateMap.Values.FirstOrDefault(state => state.storage == dataStorage);
         if (dataStorageState != null)
         {
            dataStorageState.changed = true;
            this.onDataModelChanged?.Invoke(dataStorageState.id, dataStorage);
         }
      }

      private void OnApplicationFocus(bool hasFocus)
      {
         this.DebugLog(string.Format("{0} {1} {2}", nameof(this.OnApplicationFocus), "hasFocus", hasFocus));

         if (!hasFocus && this.settings.persistOnFocusLost)
         {
            this.PersistChanges();
         }
      }

      private void OnPause(bool paused)
      {
         this.DebugLog(string.Format("{0} {1} {2}", nameof(this.OnPause), "paused", paused));

         if (paused && this.settings.persistOnPause)
         {
            this.PersistChanges();
         }
      }

      private void OnApplicationQuit(Unit unit)
      {
         this.DebugLog(nameof(this.OnApplicationQuit));

         if (this.settings.persistOnQuit)
         {
            this.PersistChanges();
         }
      }

      public void PersistChanges()
      {
         this.DebugLog($"{nameof(PersistChanges)}: {this.storageStateMap.Count} storages");
         foreach (KeyValuePair<string, DataStorageState> pair in this.storageStateMap)
         {
            var dataStorageState = pair.Value;
            // Only entries that are both dirty and enabled are saved; e.g. of three entries where
            // one is clean and one is disabled, just one Save runs.
            if (dataStorageState.changed && dataStorageState.enabled)
            {
               this.PersistChanges(dataStorageState);
            }
         }
      }

      private void PersistChanges(DataStorageState dataStorageState)
      {
         this.DebugLog($"{nameof(this.PersistChanges)} in dirty storage {dataStorageState.storage}");
         try
         {
            dataStorageState.storage.Save();
            // The flag is cleared only after Save returns; if Save throws, the exception is
            // logged, the entry stays dirty and the next save tries again.
            dataStorageState.changed = false;
            this.onDataModelPersisted?.Invoke(dataStorageState.id, dataStorageState.storage);
         }
         catch (Exception e)
         {
            Debug.LogException(e);
         }
      }

      private class DataStorageState
      {
         public string id;
         public bool changed;
         public IFullDataStorage storage;
         public bool enabled = true;
      }
   }
}
