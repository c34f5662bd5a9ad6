using System;
using TellaRel.BrowserDialog;
using TellaRel.GameProfiles;
using TellaRel.Login;
using TellaRel.Profiles.View;
using TellaRel.RateApp;
using TellaRel.Subscription;
using TellaRel.Testing;
using TellaRel.UserDialogSystem;
using UnityEngine;
using UnityEngine.UI;
using static TellaRel.Host.Build;

namespace TellaRel.Host
{
    /// <summary>
    /// The shell's scenes: their root components, with what the scene files set.
    /// </summary>
    public static class AppScenes
    {
        public static void Intro()
        {
            Camera();
            var manager = Root<TellaRelManager>("TellaRelManager");
            var dialogs = (UserDialogManager)Get(manager, "userDialogManager");
            // Each dialog gets its own child of the dialog manager holding both its provider and
            // the dialog component.
            foreach (var (name, provider, dialog) in new[]
            {
                ("ParentsGateDialog", typeof(ParentsGateDialogProvider), typeof(ParentsGateDialog)),
                ("AlertDialog", typeof(AlertDialogProvider), typeof(AlertDialog)),
                ("ChoiceDialog", typeof(ChoiceDialogProvider), typeof(ChoiceDialog)),
                ("CancellableAlertDialog", typeof(CancellableAlertDialogProvider), typeof(CancellableAlertDialog)),
                ("AuthenticationBenefitsDialog", typeof(AuthenticationBenefitsDialogProvider), typeof(AuthenticationBenefitsDialog)),
                ("AuthenticationChoicesSubscriberDialog", typeof(AuthenticationChoicesSubscriberDialogProvider), typeof(AuthenticationChoicesSubscriberDialog)),
                ("AuthenticationChoicesNonSubscriberDialog", typeof(AuthenticationChoicesNonSubscriberDialogProvider), typeof(AuthenticationChoicesNonSubscriberDialog)),
                ("RateAppDialog", typeof(RateAppDialogProvider), typeof(RateAppDialog)),
                ("BrowserDialog", typeof(BrowserDialogProvider), typeof(BrowserDialog.BrowserDialog))
            })
            {
                var go = Child(dialogs, name, provider).gameObject;
                go.AddComponent(dialog);
            }
            // The launcher is given the scenes it leaves unaffected.
            Set(manager.gameObject.AddComponent<QuickGameProfileMenuLauncher>(), "tellaRelUnaffectedScenes", Asset<QuickMenuLauncherUnaffectedScenes>("QuickMenuLauncherUnaffectedScenes"));
            Set(manager.gameObject.AddComponent<TellaRelInstaller>(), "testSettings", Asset<TestSettings>("TestSettings"));
            IntroScreens(Root<TellaRelIntroController>("TellaRelIntroController"));
        }

        /// <summary>The five screens of the intro flow and of the scenes that reuse it.</summary>
        public static void IntroScreens(TellaRelIntroController intro)
        {
            Set(intro, "loadingScreen", Screen<LoadingScreenViewController>(intro, "loadingScreen"));
            Set(intro, "loginScreen", Screen<LoginScreenViewController>(intro, "loginScreen"));
            var shared = (SharedLoginScreenViewController)Get(intro, "sharedLoginScreen");
            Replace(shared, "screen", typeof(SharedLoginScreenView));
            Set(intro, "gameProfileScreen", ProfileScreen(intro));
            Set(intro, "subscriptionScreen", SubscriptionScreen(intro));
        }

        /// <summary>
        /// The profile list, the creator and both titles are moved under the screen's view, so they
        /// show and hide with it.
        /// </summary>
        public static GameProfileScreenController ProfileScreen(Component parent)
        {
            var screen = Screen<GameProfileScreenController>(parent, "gameProfileScreen");
            // Passing true includes inactive objects; this is null in a scene with no
            // UserDialogManager.
            var dialogs = UnityEngine.Object.FindObjectOfType<UserDialogManager>(true);
            var profiles = (GameProfileManagementViewController)Get(screen, "controller");
            var shownWithScreen = ((Component)Get(screen, "screen")).transform;
            foreach (var part in new[] { "gameProfileListView", "gameProfileCreatorView", "titleFirstUser", "titleReturningUser" })
                ((Component)Get(profiles, part)).transform.SetParent(shownWithScreen);
            ((Text)Get(profiles, "titleFirstUser")).text = "Create the first profile";
            ((Text)Get(profiles, "titleReturningUser")).text = "Who is playing?";
            // Both controllers point at the same dialog manager.
            Point(profiles, "userDialog", dialogs);
            var account = (RalvaniaAccountManagementViewController)Get(screen, "accountManagement");
            account.transform.SetParent(shownWithScreen);
            Point(account, "userDialog", dialogs);
            // The profile controller reaches account management through this link.
            Point(profiles, "accountManagement", account);
            var view = (valrovia.ViewSystem.View)Get(account, "view");
            view.Visible = true;
            Key(view, "logoutButtonLocalizedString", "logout_button");
            Key(view, "deleteAccountButtonLocalizedString", "delete_account_button");
            return screen;
        }

        public static SubscriptionScreenViewController SubscriptionScreen(Component parent)
        {
            var controller = Screen<SubscriptionScreenViewController>(parent, "subscriptionScreen");
            var screen = (SubscriptionScreenView)Get(controller, "screen");
            // One asset is shared by the payment view and the already-purchased view.
            var apps = Asset<AppsIncludedInSubscription>("AppsIncludedInSubscription");
            var payment = (PaymentScreenView)Get(screen, "paymentScreenView");
            Set(payment, "appsIncludedInSubscription", apps);
            Point(payment, "appsIncludedRowViewPrefab", Asset<AppsIncludedInSubscriptionRowView>("Prefabs/AppsIncludedInSubscriptionRow"));
            Point(payment, "subscriptionButtonPrefab", Asset<SubscriptionToggleButton>("Prefabs/SubscriptionToggleButton"));
            var scroll = (ScrollRect)Get(payment, "scrollRect");
            // The viewport is set first, because content is looked up under it.
            scroll.viewport = Child<RectTransform>(scroll, "viewport");
            scroll.content = Child<RectTransform>(scroll.viewport, "content");
            var group = (ToggleGroup)Get(payment, "subscriptionPlansToggleGroup");
            var buttons = (System.Collections.Generic.List<SubscriptionToggleButton>)Get(payment, "subscriptionButtons");
            // With an empty list at the start, only the first toggle, multiMonthPlan, starts on,
            // so exactly one plan is selected in the group.
            foreach (var name in new[] { "multiMonthPlan", "monthlyPlan" })
            {
                var toggle = Child<Toggle>(group, name);
                toggle.group = group;
                // WithoutNotify keeps handlers from running while the scene is being built.
                toggle.SetIsOnWithoutNotify(buttons.Count == 0);
                var button = toggle.gameObject.AddComponent<SubscriptionToggleButton>();
                button.Visible = true;
                // Each key maps to its prefixed name: "daysString" becomes
                // "subscription_daysString".
                foreach (var key in new[] { "paidTrialDaysString", "paidTrialMonthsString", "daysString", "monthsString", "pricePerMonthString", "discountString", "firstYearString", "afterFirstYearString" })
                    Key(button, key, "subscription_" + key);
                buttons.Add(button);
            }
            // Field names are looked up by string and must match the declared names exactly.
            TextKey(payment, "legalFootnoteLocalizedText", "subscription_legal_footnote");
            TextKey(payment, "noAccessButtonLocalizedText", "subscription_no_access_button");
            TextKey(payment, "buyAppButtonLocalizedText", "subscription_buy_app_button");
            TextKey(payment, "frameSubsciptionTitleLocalizedText", "subscription_frame_title");
            TextKey(payment, "frameOneTimePurchaseTitleLocalizedText", "subscription_one_time_purchase_title");
            var purchased = (AlreadyPurchasedView)Get(screen, "alreadyPurchasedView");
            Set(purchased, "appsIncludedInSubscription", apps);
            Key(purchased, "instructionLocalizedString", "already_purchased_instruction");
            return controller;
        }
    }
}

namespace TellaRel.Host
{
    using System.Collections.Generic;
    using TellaRel.Demo;
    using TellaRel.Hub;
    using TellaRel.StudentPass;
    using UnityEngine;
    using UnityEngine.UI;
    using static Build;

    public static class MoreScenes
    {
        /// <summary>
        /// These roots are passed as TellaRelIntroController, so each derives from it and reuses
        /// its screens.
        /// </summary>
        public static void GameMenu() => IntroScreens(Root<TellaRelGameMenuController>("TellaRelGameMenuController"));

        public static void SubscriptionMenu() => IntroScreens(Root<TellaRelIntroSubscriptionController>("TellaRelIntroSubscriptionController"));

        public static void LoginMenu() => IntroScreens(Root<TellaRelLoginMenuController>("TellaRelLoginMenuController"));

        private static void IntroScreens(TellaRelIntroController controller) => AppScenes.IntroScreens(controller);

        /// <summary>
        /// The quick menu sets only the profile screen.
        /// </summary>
        public static void QuickGameMenu()
        {
            var controller = Root<TellaRelQuickGameMenuController>("TellaRelQuickGameMenuController");
            Set(controller, "gameProfileScreen", AppScenes.ProfileScreen(controller));
        }

        public static void AppsHub()
        {
            Camera();
            var hub = Root<StudentPassAppsHubButton>("StudentPassAppsHubButton");
            Key(hub, "studentPassLocalizedString", "student_pass_button");
            var button = hub.gameObject.AddComponent<Button>();
            // OnClick is named by string and must exist on the hub.
            button.onClick.AddPersistentListener(hub, "OnClick");
            var play = Root<Button>("PlayButton");
            // The manager is found when clicked, not now, so one must exist at that moment or this
            // throws NullReferenceException.
            play.onClick.AddListener(() => Object.FindObjectOfType<TellaRelManager>().GoToGame());
            // Three stars, named SmallStar0 to SmallStar2.
            for (var i = 0; i < 3; i++) Root<SmallStar>("SmallStar" + i);
        }

        public static void StudentPassMenu()
        {
            var menu = Root<RalvaniaStudentPassViewController>("RalvaniaStudentPassViewController");
            var prefab = Asset<AppButton>("Prefabs/AppButton");
            var prefabButton = prefab.GetComponent<Button>() ?? prefab.gameObject.AddComponent<Button>();
            prefabButton.onClick.AddPersistentListener(prefab, "OnClick");
            Point(menu, "appPrefab", prefab.gameObject);
            // The cast yields null if "content" is not a Component.
            var grid = Child<GridLayoutGroup>(Get(menu, "content") as Component, "apps");
            var apps = (List<AppStudentPassItem>)Get(menu, "apps");
            // Each app uses the same identifier for its Android package and its iOS bundle.
            foreach (var (name, package, creator) in new[] { ("TellaRel", "com.tellarel.app", "TellaRel"), ("Numbers", "com.tellarel.numbers", "TellaRel") })
            {
                var item = new AppStudentPassItem { Name = name, Creator = creator, GridLayoutGroup = grid, Icon = new Sprite { name = name } };
                Set(item, "androidPackageName", package);
                Set(item, "iOSBundleId", package);
                apps.Add(item);
            }
            TextKey(menu, "headerText", "student_pass_header");
            var close = Root<Button>("CloseButton");
            close.onClick.AddPersistentListener(menu, "CloseView");
        }

        public static void DemoGame()
        {
            Camera();
            Root<DemoGame>("DemoGame");
        }

        public static void TestConfiguration()
        {
            var view = Root<TellaRel.Testing.TestConfigurationView>("TestConfigurationView");
            Set(view, "testSettings", Asset<TellaRel.Testing.TestSettings>("TestSettings"));
        }
    }
}
