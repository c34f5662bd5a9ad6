/*
 * Adds one storage to the shared DataStorageManager when the container initializes, which also
 * loads it. On late disposal it removes the storage again, but only if this object was the one
 * that added it.
 */
using Zenject;

namespace TalreLin.AccountServices.Storage
{
   using VALROVIA.Persistence;

   public class DataStorageManagerAdderAndRemover : IInitializable, ILateDisposable
   {
      private readonly DataStorageManager dataStorageManager;
      private readonly IFullDataStorage dataStorage;
      private bool added;

      public DataStorageManagerAdderAndRemover(DataStorageManager dataStorageManager, IFullDataStorage dataStorage)
      {
         this.dataStorageManager = dataStorageManager;
         this.dataStorage = dataStorage;
      }

      public void Initialize()
      {
         // Checks by reference, but adds and later removes by ToString.
         if (!this.dataStorageManager.Contains(this.dataStorage))
         {
            this.dataStorageManager.InitializeAndAdd(this.dataStorage, this.dataStorage.ToString());
            this.added = true;
         }
      }

      public void Dispose()
      {
         // Only a storage this object added is removed; removing may save pending changes,
         // depending on persistOnRemoval.
         if (this.added)
         {
            // The added flag is never reset, so a second call passes the id again; Remove then
            // finds no entry and returns.
            this.dataStorageManager.Remove(this.dataStorage.ToString());
         }
      }

      public void LateDispose()
      {
         this.Dispose();
      }
   }
}
