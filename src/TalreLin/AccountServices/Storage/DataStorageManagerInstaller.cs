/*
 * Binds one shared DataStorageManager to itself and to all its interfaces with the given settings,
 * so the container also calls its Initialize and LateDispose.
 */
using Zenject;

namespace TalreLin.AccountServices.Storage
{
   public class DataStorageManagerInstaller : Installer<DataStorageManager.Settings, DataStorageManagerInstaller>
   {
      private readonly DataStorageManager.Settings settings;

      public DataStorageManagerInstaller(DataStorageManager.Settings settings)
      {
         this.settings = settings;
      }

      public override void InstallBindings()
      {
         this.Container.BindInterfacesAndSelfTo<DataStorageManager>().AsSingle().WithArguments(this.settings);
      }
   }
}
