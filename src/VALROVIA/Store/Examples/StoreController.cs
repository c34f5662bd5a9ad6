/*
 * A Unity UI controller that shows app config values in input fields and writes edits back before
 * opening store dialogs. Awake creates both services, Start fills the inputs from the config
 * service, and OnBuy and OnRateApp first copy the current input texts into the held config, so
 * each dialog gets what is typed at that moment.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VALROVIA.Store.Examples
{
    public class StoreController : MonoBehaviour
    {
        public InputField _AppNameInput;
        public InputField _IOSBundleIDInput;
        public InputField _GoogleIDInput;
        public InputField _MacOSXIDInput;
        public InputField _WinRTIDInput;

        /// <summary>
        /// Set by OnResetAppConfig and then overwritten field by field in UpdateAppConfig.
        /// </summary>
        private AppConfig m_AppConfig;
        private IStoreService _StoreService;
        private IAppConfigService _AppConfigService;

        private void Awake()
        {
            _StoreService = new StoreService();
            _AppConfigService = new AppConfigService();
        }

        private void Start()
        {
            // Unity runs Awake before Start, so _AppConfigService exists by the time the reset
            // reads it.
            OnResetAppConfig();
        }

        public void OnResetAppConfig()
        {
            m_AppConfig = _AppConfigService.GetAppConfig();
            
            _AppNameInput.text = _AppConfigService.GetAppConfig().GetAppName();
            _IOSBundleIDInput.text = _AppConfigService.GetAppConfig().GetAppIdIOS();

            _GoogleIDInput.text = _AppConfigService.GetAppConfig().GetAppIdAndroid();
            _MacOSXIDInput.text = _AppConfigService.GetAppConfig().GetAppIdOSX();
            _WinRTIDInput.text = _AppConfigService.GetAppConfig().GetAppIdWinRT();
        }

        /// <summary>
        /// The WinRT input is written to m_AppIdMetro.
        /// </summary>
        private void UpdateAppConfig()
        {
            m_AppConfig.m_AppName = _AppNameInput.text;

            m_AppConfig.m_AppIdIOS = _IOSBundleIDInput.text;

            m_AppConfig.m_AppIdAndroid = _GoogleIDInput.text;
            m_AppConfig.m_AppIdOSX = _MacOSXIDInput.text;
            m_AppConfig.m_AppIdMetro = _WinRTIDInput.text;
        }

        public void OnBuy()
        {
            UpdateAppConfig();

            // The config passed here already holds the edits from UpdateAppConfig.
            _StoreService.OpenBuyAppDialog(m_AppConfig);
        }

        public void OnRateApp()
        {
            UpdateAppConfig();

            _StoreService.OpenRateDialog(m_AppConfig);
        }
    }
}
