/*
 * A file-based storage whose ToString returns the id given at construction, which
 * DataStorageManager uses as the key when it adds the storage.
 */
namespace TalreLin.AccountServices.Storage
{
   using VALROVIA.Persistence;

   public class FileBaseStorageWithId : VALROVIA.Persistence.FileBaseDataStorage
   {
      private readonly string id;

      public FileBaseStorageWithId(IObjectFileStorer ofs, string id) : base(ofs)
      {
         this.id = id;
      }

      public override string ToString()
      {
         return this.id;
      }
   }
}
