/*
 * Test menu that binds toggles and dropdowns to a shared TestSettings asset. On start, it loads
 * the intro scene with TestEnvironment set, so the installer applies the chosen settings. Each
 * control writes straight into testSettings through its listener, and nothing is read back.
 */
using System.Linq;
using TellaRel.Profiles;
using TellaRel.Subscription;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TellaRel.Testing
{
    public class TestConfigurationView : MonoBehaviour
    {
        [SerializeField] private TestSettings testSettings;
        [SerializeField] private Toggle clearDataToggle;
        [SerializeField] private Toggle useTestAnalytics;
        [SerializeField] private Dropdown iosBrowserSetting;
        [SerializeField] private Dropdown androidBrowserSetting;
        [SerializeField] private Dropdown backendDomains;
        [SerializeField] private Dropdown profileSynchronizationModes;
        [SerializeField] private Button startButton;

        private void Start()
        {
            // Clears choices from an earlier visit before the controls are bound.
            testSettings.Reset();

            clearDataToggle.onValueChanged.AddListener(value => { testSettings.freshStart = value; });
            useTestAnalytics.onValueChanged.AddListener(value => { testSettings.useTestAnalytics = value; });

            // Each option index is cast straight to the enum, which picks the right member only
            // while the enum's values are 0, 1, 2 and so on, the order GetEnumNames lists them in.
            iosBrowserSetting.AddOptions(typeof(IOSBrowserTestSettings).GetEnumNames().ToList());
            iosBrowserSetting.SetValueWithoutNotify(iosBrowserSetting.options.Count - 1); // Select default element
            // Registered after the initial selection, so only the tester's own picks overwrite the
            // Default left by Reset.
            iosBrowserSetting.onValueChanged.AddListener(value =>
            {
                testSettings.iosBrowserSettings = (IOSBrowserTestSettings)value;
            });

            androidBrowserSetting.AddOptions(typeof(AndroidBrowserTestSettings).GetEnumNames().ToList());
            androidBrowserSetting.SetValueWithoutNotify(androidBrowserSetting.options.Count - 1); // Select default element
            androidBrowserSetting.onValueChanged.AddListener(value =>
            {
                testSettings.androidBrowserSettings = (AndroidBrowserTestSettings)value;
            });

            backendDomains.AddOptions(typeof(BackendEnvironment).GetEnumNames().ToList());
            backendDomains.onValueChanged.AddListener(value =>
            {
                testSettings.backendEnvironment = (BackendEnvironment)value;
            });
            // Set after the listener is attached, so a change of selection here reaches
            // testSettings.
            backendDomains.value = 0;

            profileSynchronizationModes.AddOptions(typeof(ProfileSystemInstaller.SyncMode).GetEnumNames().ToList());
            profileSynchronizationModes.onValueChanged.AddListener(value =>
            {
                testSettings.profileSystemInstallationSyncMode = (ProfileSystemInstaller.SyncMode)value;
            });
            profileSynchronizationModes.value = 0;

            startButton.onClick.AddListener(() =>
                                            {
                                                SceneTransitioner.Start(() =>
                                                                        {
                                                                            // Set inside the transition callback just before the
                                                                            // scene load, so the flag is on when code in the
                                                                            // next scene reads it.
                                                                            testSettings.TestEnvironment = true;
                                                                            return SceneManager.LoadSceneAsync("TellaRelIntro");
                                                                        });
                                            });
        }

    }
}
