/*
 * Reads and writes the shared login users list as a JSON string.
 */
namespace VALROVIA.RalvaniaSharedLogin
{
    public interface ISharedLoginStorage
    {
        string GetUsersListJson();
        void SetUsersListJson(string jsonString);
    }
}
