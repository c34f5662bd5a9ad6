using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using Glocalization.Example;
using Ralvania.Profiles;
using Ralvania.Synchronization;
using TalreLin.AccountServices.Localization;
using TalreLin.AccountServices.Login;
using TalreLin.AccountServices.Profiles.Synchronization;
using TalreLin.AccountServices.Profiles.Synchronization.View;
using TalreLin.AccountServices.Profiles.Views;
using TalreLin.AccountServices.StatusMenu.Views;
using TalreLin.AccountServices.Storage;
using TalreLin.AccountServices.TeacherAccess;
using TalreLin.AccountServices.TeacherAccess.Views;
using TalreLin.Analytics;
using TellaRel.Backend;
using TellaRel.Login;
using UnityEngine;
using UnityEngine.UI;
using UserBackend.Student;
using VALROVIA.Backend.OAuth;
using VALROVIA.Backend.UserBackend;
using VALROVIA.Glocalization;
using VALROVIA.Persistence;
using VALROVIA.RalvaniaSharedLogin;
using Zenject;

namespace TellaRel.Host
{
    /// <summary>
    /// AccountServices is a library for apps; this example scene plays the app's part: a Zenject
    /// context installing what AccountServices' installers bind, with the teacher-mode toggle and
    /// keypad, the teacher-mode scene loader, a storage saved by the data-storage manager, the profile
    /// selector synchronized with the user backend, the class-code dialog with its localized
    /// message, the sync status icon and a view toggled by a button.
    /// </summary>
    public static class AccountServicesExample
    {
        /// <summary>
        /// The same list instance goes into TeacherMode.Settings, so changing it changes the codes
        /// teacher mode uses.
        /// </summary>
        public static readonly List<int> TeacherCodes = new List<int> { 1234, 5678, 2468 };

        public static void Build()
        {
            // The "MainCamera" tag is what Camera.main looks for.
            new GameObject("Main Camera", typeof(Camera)).tag = "MainCamera";
            var context = new GameObject("SceneContext").AddComponent<SceneContext>();
            // The installer must be in the context's list before the context installs its
            // bindings.
            context.Installers.Add(context.gameObject.AddComponent<ExampleInstaller>());

            var toggle = new GameObject("TeacherModeToggle").AddComponent<TeacherModeToggle>();
            // These fields are serialized and non-public, so they are set through reflection, as
            // the scene file would.
            Set(toggle, "activeSprite", new Sprite { name = "teacher-mode-on" });
            Set(toggle, "inactiveSprite", new Sprite { name = "teacher-mode-off" });

            var codeView = new GameObject("TeacherCodeView").AddComponent<TeacherCodeView>();
            // The children are looked up right after AddComponent, so the view must have built
            // them by then.
            var input = codeView.GetComponentInChildren<CodeInputView>();
            input.Visible = true;
            var keys = input.transform.Find("keyContainer");
            // Ten keys, one per digit of a numeric keypad; each gets a Text child for its label.
            for (var i = 0; i < 10; i++)
            {
                var key = new GameObject("key").AddComponent<CodeInputKeyView>();
                key.transform.SetParent(keys);
                key.Visible = true;
                new GameObject("label", typeof(Text)).transform.SetParent(key.transform);
            }

            // The scene to load is this scene itself, under the name SceneTable registers, so
            // teacher mode reloads the example.
            new GameObject("TeacherModeSceneLoader").AddComponent<TeacherModeSceneLoader>().sceneToLoad = "AccountServicesExample";
            ShowNested(new GameObject("ProfileSelector").AddComponent<ProfileSelectorView>());
            // ShowNested marks everything inside shown first; the dialog itself is then hidden, so
            // it opens with its inner views ready.
            ShowNested(new GameObject("ClassCodeDialog").AddComponent<ClassCodeDialogView>()).Visible = false;
            var status = new GameObject("SyncStatus").AddComponent<SynchronizationStatusView>();
            status.Visible = true;
            // The icon list's element type is non-public, so it is read from the list to build one
            // entry per SynchronizationState, each with its own sprite.
            var icons = (System.Collections.IList)Field(status, "stateIcons").GetValue(status);
            var iconType = icons.GetType().GetGenericArguments()[0];
            foreach (SynchronizationState state in System.Enum.GetValues(typeof(SynchronizationState)))
            {
                // Passing true allows a non-public parameterless constructor.
                var icon = System.Activator.CreateInstance(iconType, true);
                iconType.GetField("state").SetValue(icon, state);
                iconType.GetField("icon").SetValue(icon, new Sprite { name = "sync-" + state });
                icons.Add(icon);
            }
            new GameObject("Example").AddComponent<ExampleView>();

            // A button toggling a view, which hides itself on its own button and sounds on show and hide.
            var view = new GameObject("ViewLauncher", typeof(Button)).AddComponent<ViewLauncher>().transform.Find("view").gameObject;
            view.AddComponent<ViewSwitcher>();
            var sound = view.AddComponent<ViewAudioHandler>();
            Set(sound, "visibleAudio", AudioClip.Create("view-shown", AudioClip.DefaultLength));
            Set(sound, "invisibleAudio", AudioClip.Create("view-hidden", AudioClip.DefaultLength));
        }

        /// <summary>The view and the views inside it start shown, as the scene file has them.</summary>
        private static valrovia.ViewSystem.View ShowNested(valrovia.ViewSystem.View view)
        {
            // Passing true includes views on inactive objects.
            foreach (var nested in view.GetComponentsInChildren<valrovia.ViewSystem.View>(true)) nested.Visible = true;
            return view;
        }

        /// <summary>
        /// Returns null when no instance field has that name, and Set then throws
        /// NullReferenceException; names must match exactly.
        /// </summary>
        private static System.Reflection.FieldInfo Field(object target, string field)
            => target.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);

        /// <summary>Sets a serialized field the scene file would hold.</summary>
        internal static void Set(object target, string field, object value) => Field(target, field).SetValue(target, value);

        /// <summary>What the example app binds for AccountServices' components.</summary>
        public class ExampleInstaller : MonoInstaller
        {
            public override void InstallBindings()
            {
                Container.BindInstance(new TeacherMode.Settings { codes = TeacherCodes });
                Container.Bind<TeacherMode>().AsSingle();
                Container.BindInterfacesAndSelfTo<TeacherModeViewController>().AsSingle();
                // Passing true finds the view even when inactive; the binding is null if no
                // TeacherCodeView exists when bindings install.
                Container.BindInstance(Object.FindObjectOfType<TeacherCodeView>(true));
                Container.Bind<IAnalytics>().To<DebugLogAnalytics>().AsSingle();
                DataStorageManagerInstaller.Install(Container, new DataStorageManager.Settings { debug = true });
                // This storage is injected only into these two types, so the counter ExampleView
                // writes is the one the data-storage manager saves.
                Container.Bind<IFullDataStorage>().FromInstance(new FileBaseStorageWithId(
                    new JsonObjectFileStorer(Path.Combine(Application.persistentDataPath, "example-save.json")), "example-save"))
                    .WhenInjectedInto(typeof(DataStorageManagerAdderAndRemover), typeof(ExampleView));
                Container.BindInterfacesTo<DataStorageManagerAdderAndRemover>().AsSingle();
                Container.Bind<ISynchronizationStatusView>().FromInstance(Object.FindObjectOfType<SynchronizationStatusView>(true));

                // A localization manager with no module providers or parsers, built outside the
                // container; the legacy manager then answers from the English locale.
                var localization = new LocalizationManager(new LocalizationModuleManager(new ILocalizationModuleProvider[0], new ILocalizationBundleParser[0]),
                    ScriptableObject.CreateInstance<LocaleSettings>(), new ILocalizationTypeManager[] { new StringLocalizationManager() });
                localization.Initialize();
                var english = Resources.Load<Glocale>("AccountServices/Locales/en");
                localization.OnLocaleSet(english, english);
                LegacyLocalizationManager.Manager = localization;

                // The user backend, as the seeded teacher signed in through the app's login controller.
                var backend = Resources.Load<BackendSettings>("BackendSettings");
                // The hint is joined with "&", so LoginEndPoint must already carry a query string.
                backend.OAuthSettings.authorizationEndpoint = backend.LoginEndPoint + "&login_hint=teacher";
                var oAuth = new OAuthRxManager();
                // Settings are overridden before the login controller receives this manager.
                oAuth.BaseManager.OverrideSettings(backend.OAuthSettings);
                var login = new LoginAccessController(oAuth, new SharedLoginStorageStub(""), new Session(new DataPersistence("AccountServicesExample")));
                // Any stored session is loaded before binding, so the first
                // LoggedInAndSessionValid check already sees it.
                login.LoadSession();
                Container.BindInstance(login);
                // The client reads the login controller through the lambda on each use, not once
                // here.
                var client = new UserBackendClient(backend.UserBackendEndPoint, () => login);
                Container.BindInstance<IStudentService>(new StudentService(client));
                Container.BindInstance<IGroupService>(new GroupService(client));
                // One TeacherAccount instance serves both interfaces.
                Container.Bind(typeof(IUserTypeManager), typeof(TalreLin.AccountServices.Login.Controllers.ILoginAccessController)).To(typeof(TeacherAccount)).AsSingle();
                // Three seeded profiles; the interface and the concrete type resolve to the same
                // instance.
                Container.Bind(typeof(IProfileManager), typeof(ProfileManager)).FromInstance(new ProfileManager(new[] { new Profile("p1", "Mia"), new Profile("p2", "Leo"), new Profile("p3", "Ana") }));
            }
        }

        /// <summary>The example's account on the user backend: a teacher, who is no student.</summary>
        public class TeacherAccount : IUserTypeManager, TalreLin.AccountServices.Login.Controllers.ILoginAccessController
        {
            public UserType UserType => UserType.Teacher;

            /// <summary>
            /// A teacher has no current student, so this is null.
            /// </summary>
            public object CurrentUser => null;
        }

        /// <summary>
        /// The example app's own buttons: a counter kept in the saved storage, the class code, and a
        /// sync of the selected profile with the user backend, signing in first; the nickname field
        /// renames the selected profile.
        /// </summary>
        public class ExampleView : MonoBehaviour
        {
            [Inject] private IFullDataStorage storage;
            [Inject] private DiContainer container;
            [Inject] private ProfileManager profiles;
            [Inject] private LoginAccessController login;
            [SerializeField] private Text savedCount;
            [SerializeField] private Button count;
            [SerializeField] private Button classCode;
            [SerializeField] private Button synchronize;
            [SerializeField] private InputField nickname;
            private readonly Dictionary<string, ISynchronizer<IProfile>> synchronizers = new Dictionary<string, ISynchronizer<IProfile>>();

            private void Start()
            {
                count.onClick.AddListener(() =>
                {
                    // A missing key counts as "0", so the first click stores "1" and a stored "3"
                    // becomes "4". A stored value that is not an integer makes int.Parse throw
                    // FormatException.
                    storage.SetString("count", (int.Parse(storage.GetString("count", "0")) + 1).ToString());
                    Refresh();
                });
                classCode.onClick.AddListener(() => FindObjectOfType<ClassCodeDialogView>(true).Display(new ProfileViewData.Group { id = "group-1", name = "Class 2B", code = "2B-1234" }));
                FindObjectOfType<TeacherCodeView>(true).Explanation = "Teacher code number ";
                var selector = FindObjectOfType<ProfileSelectorView>();
                selector.onProfileLaunched += id => Debug.Log("Profile launched: " + id);
                // Profiles are listed with no groups and rebuilt on every onChanged.
                void ShowProfiles() => selector.Populate(profiles.Select(p => new ProfileViewData { id = p.Id, name = p.Nickname, groups = new List<ProfileViewData.Group>() }));
                profiles.onChanged += ShowProfiles;
                ShowProfiles();

                // Each profile's synchronizer with its status installer, as a profile list item has;
                // they share the one icon, which shows the state of the last that changed.
                foreach (var profile in profiles)
                {
                    // A child container per profile, so each status installer resolves that
                    // profile's synchronizer and not a sibling's.
                    var item = new DiContainer(container);
                    // The entry is keyed by profile id; a repeated id replaces the earlier
                    // synchronizer.
                    item.BindInstance(synchronizers[profile.Id] = container.Instantiate<ProfileUserBackendSynchronizer>(new object[] { profile }));
                    ProfileListItemSynchonizationStatusInstaller.Install(item);
                    new ContainerRunner(item).Initialize();
                }
                // Only profiles present at Start have a synchronizer; any other ProfileId throws
                // KeyNotFoundException.
                void Synchronize() => synchronizers[selector.ProfileId].Synchronize().Forget();
                login.OnSuccessfulAuthentication += token =>
                {
                    // The token is stored before syncing, so the sync's requests carry it.
                    login.SetTokenAndUser(token);
                    Synchronize();
                };
                synchronize.onClick.AddListener(() =>
                {
                    // When not signed in, syncing waits for the success handler above.
                    if (login.LoggedInAndSessionValid()) Synchronize();
                    else login.AttemptAuthenticate();
                });
                nickname.onEndEdit.AddListener(text =>
                {
                    var profile = profiles.Get(selector.ProfileId);
                    profile.Nickname = text;
                    profiles.Update(profile);
                });
                Refresh();
            }

            private void Refresh() => savedCount.text = "count " + storage.GetString("count", "0");
        }
    }
}
