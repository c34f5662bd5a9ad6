/*
 * Maps each scene name the code loads to the builder method that creates that scene instead of a
 * scene file. Until Register runs, none of these names has a builder.
 */
using UnityEngine.SceneManagement;

namespace TellaRel.Host
{
    /// <summary>
    /// The scenes the code loads, each built by a short builder in place of its scene file.
    /// </summary>
    public static partial class SceneTable
    {
        public static void Register()
        {
            // The first two names use the NumberSentenceToSpeech test builder and the store
            // example builder; the rest use the app's own scene builders.
            SceneManager.Register("TestScene", NumberSentenceScenes.TestScene);
            SceneManager.Register("StoreExample", NumberSentenceScenes.StoreExample);
            SceneManager.Register("AccountServicesExample", AccountServicesExample.Build);
            SceneManager.Register("TellaRelIntro", AppScenes.Intro);
            SceneManager.Register("TellaRelGameMenu", MoreScenes.GameMenu);
            SceneManager.Register("TellaRelSubscriptionMenu", MoreScenes.SubscriptionMenu);
            SceneManager.Register("TellaRelLoginMenu", MoreScenes.LoginMenu);
            SceneManager.Register("TellaRelAppsHub", MoreScenes.AppsHub);
            SceneManager.Register("RalvaniaStudentPassMenu", MoreScenes.StudentPassMenu);
            SceneManager.Register("TellaRelQuickGameMenu", MoreScenes.QuickGameMenu);
            SceneManager.Register("DemoGame", MoreScenes.DemoGame);
            SceneManager.Register("TestConfiguration", MoreScenes.TestConfiguration);
        }
    }
}
