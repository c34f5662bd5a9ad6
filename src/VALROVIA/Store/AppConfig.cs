using UnityEngine;

namespace VALROVIA.Store
{
    /// <summary>
    /// The app's name and its ids in each store.
    /// </summary>
    [CreateAssetMenu(fileName = "AppConfig", menuName = "VALROVIA/AppConfig")]
    public class AppConfig : ScriptableObject
    {
        public string m_AppName;
        public string m_AppIdIOS;
        public string m_AppIdAndroid;
        public string m_AppIdOSX;
        public string m_AppIdMetro;

        public string GetAppName() => m_AppName;

        public string GetAppIdIOS() => m_AppIdIOS;

        public string GetAppIdAndroid() => m_AppIdAndroid;

        public string GetAppIdOSX() => m_AppIdOSX;

        public string GetAppIdWinRT() => m_AppIdMetro;
    }

    public interface IAppConfigService
    {
        AppConfig GetAppConfig();
    }

    /// <summary>
    /// Gives the AppConfig asset of the Resources folder.
    /// </summary>
    public class AppConfigService : IAppConfigService
    {
        public AppConfig GetAppConfig()
        {
            return Resources.Load<AppConfig>("AppConfig");
        }
    }
}
