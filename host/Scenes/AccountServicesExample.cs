using System.Collections.Generic;
using System.IO;
using Cysharp.Threading.Tasks;
using Ralvania.Profiles;
using Ralvania.Profiles.Synchronization;
using Ralvania.Synchronization;
using TalreLin.AccountServices.Profiles.Synchronization.View;
using TalreLin.AccountServices.Profiles.Views;
using TalreLin.AccountServices.StatusMenu.Views;
using TalreLin.AccountServices.Storage;
using TalreLin.AccountServices.TeacherAccess;
using TalreLin.AccountServices.TeacherAccess.Views;
using TalreLin.Analytics;
using UnityEngine;
using UnityEngine.UI;
using VALROVIA.Persistence;
using Zenject;

namespace TellaRel.Host
{
    /// <summary>
    /// 002 is a library for apps; this example scene plays the app's part: a Zenject context
    /// installing what 002's installers bind, with the teacher-mode toggle and keypad, the
    /// teacher-mode scene loader, a storage saved by the data-storage manager, the profile
    /// selector, the class-code dialog and the sync status icon.
    /// </summary>
    public static class AccountServicesExample
    {
        public static readonly List<int> TeacherCodes = new List<int> { 1234, 5678, 2468 };

        public static void Build()
        {
            new GameObject("Main Camera", typeof(Camera)).tag = "MainCamera";
            var context = new GameObject("SceneContext").AddComponent<SceneContext>();
            context.Installers.Add(context.gameObject.AddComponent<ExampleInstaller>());

            var toggle = new GameObject("TeacherModeToggle").AddComponent<TeacherModeToggle>();
            Set(toggle, "activeSprite", new Sprite { name = "teacher-mode-on" });
            Set(toggle, "inactiveSprite", new Sprite { name = "teacher-mode-off" });

            var codeView = new GameObject("TeacherCodeView").AddComponent<TeacherCodeView>();
            var input = codeView.GetComponentInChildren<CodeInputView>();
            input.Visible = true;
            var keys = input.transform.Find("keyContainer");
            for (var i = 0; i < 10; i++)
            {
                var key = new GameObject("key").AddComponent<CodeInputKeyView>();
                key.transform.SetParent(keys);
                key.Visible = true;
                new GameObject("label", typeof(Text)).transform.SetParent(key.transform);
            }

            new GameObject("TeacherModeSceneLoader").AddComponent<TeacherModeSceneLoader>().sceneToLoad = "AccountServicesExample";
            ShowNested(new GameObject("ProfileSelector").AddComponent<ProfileSelectorView>());
            ShowNested(new GameObject("ClassCodeDialog").AddComponent<ClassCodeDialogView>()).Visible = false;
            var status = new GameObject("SyncStatus").AddComponent<SynchronizationStatusView>();
            status.Visible = true;
            var icons = (System.Collections.IList)Field(status, "stateIcons").GetValue(status);
            var iconType = icons.GetType().GetGenericArguments()[0];
            foreach (SynchronizationState state in System.Enum.GetValues(typeof(SynchronizationState)))
            {
                var icon = System.Activator.CreateInstance(iconType, true);
                iconType.GetField("state").SetValue(icon, state);
                iconType.GetField("icon").SetValue(icon, new Sprite { name = "sync-" + state });
                icons.Add(icon);
            }
            new GameObject("Example").AddComponent<ExampleView>();
        }

        /// <summary>The view and the views inside it start shown, as the scene file has them.</summary>
        private static valrovia.ViewSystem.View ShowNested(valrovia.ViewSystem.View view)
        {
            foreach (var nested in view.GetComponentsInChildren<valrovia.ViewSystem.View>(true)) nested.Visible = true;
            return view;
        }

        private static System.Reflection.FieldInfo Field(object target, string field)
            => target.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);

        /// <summary>Sets a serialized field the scene file would hold.</summary>
        internal static void Set(object target, string field, object value) => Field(target, field).SetValue(target, value);

        /// <summary>What the example app binds for 002's components.</summary>
        public class ExampleInstaller : MonoInstaller
        {
            public override void InstallBindings()
            {
                Container.BindInstance(new TeacherMode.Settings { codes = TeacherCodes });
                Container.Bind<TeacherMode>().AsSingle();
                Container.BindInterfacesAndSelfTo<TeacherModeViewController>().AsSingle();
                Container.BindInstance(Object.FindObjectOfType<TeacherCodeView>(true));
                Container.Bind<IAnalytics>().To<DebugLogAnalytics>().AsSingle();
                DataStorageManagerInstaller.Install(Container, new DataStorageManager.Settings { debug = true });
                Container.Bind<IFullDataStorage>().FromInstance(new FileBaseStorageWithId(
                    new JsonObjectFileStorer(Path.Combine(Application.persistentDataPath, "example-save.json")), "example-save"));
                Container.Bind<ISynchronizationStatusView>().FromInstance(Object.FindObjectOfType<SynchronizationStatusView>(true));
                Container.Bind<ISynchronizer<IProfile>>().FromInstance(new ProfileSynchronizerFactoryStub().Create(new Profile()));
                TalreLin.AccountServices.Profiles.Synchronization.View.ProfileListItemSynchonizationStatusInstaller.Install(Container);
            }
        }

        /// <summary>The example app's own buttons: a counter kept in the saved storage, the class code and a sync.</summary>
        public class ExampleView : MonoBehaviour
        {
            [Inject] private IFullDataStorage storage;
            [Inject] private ISynchronizer<IProfile> synchronizer;
            [SerializeField] private Text savedCount;
            [SerializeField] private Button count;
            [SerializeField] private Button classCode;
            [SerializeField] private Button synchronize;

            private void Start()
            {
                count.onClick.AddListener(() =>
                {
                    storage.SetString("count", (int.Parse(storage.GetString("count", "0")) + 1).ToString());
                    Refresh();
                });
                classCode.onClick.AddListener(() => FindObjectOfType<ClassCodeDialogView>(true).Display(new ProfileViewData.Group { id = "group-1", name = "Class 2B", code = "2B-1234" }));
                synchronize.onClick.AddListener(() => synchronizer.Synchronize().Forget());
                FindObjectOfType<TeacherCodeView>(true).Explanation = "Teacher code number ";
                var selector = FindObjectOfType<ProfileSelectorView>();
                selector.onProfileLaunched += id => Debug.Log("Profile launched: " + id);
                selector.Populate(new[]
                {
                    new ProfileViewData { id = "p1", name = "Mia", groups = new List<ProfileViewData.Group>() },
                    new ProfileViewData { id = "p2", name = "Leo", groups = new List<ProfileViewData.Group>() },
                    new ProfileViewData { id = "p3", name = "Ana", groups = new List<ProfileViewData.Group>() }
                });
                Refresh();
            }

            private void Refresh() => savedCount.text = "count " + storage.GetString("count", "0");
        }
    }
}
