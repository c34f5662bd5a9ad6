using System;
using System.Collections.Generic;
using System.IO;
using Cysharp.Threading.Tasks;
using TalreLin.AccountServices.Storage;
using TalreLin.AccountServices.TeacherAccess;
using TalreLin.AccountServices.TeacherAccess.Views;
using UnityEngine;
using UnityEngine.UI;
using VALROVIA.Persistence;
using Xunit;
using Zenject;

namespace TellaRel.Tests
{
    public class AccountServicesTests
    {
        [Fact]
        public void OnlyTheAskedTeacherCodeOpensTeacherAccess()
        {
            var view = new GameObject("TeacherCodeView").AddComponent<TeacherCodeView>();
            var container = new DiContainer();
            container.BindInstance(new TeacherMode.Settings { codes = new List<int> { 4321 } });
            container.Bind<TeacherMode>().AsSingle();
            container.BindInterfacesAndSelfTo<TeacherModeViewController>().AsSingle();
            container.BindInstance(view);
            container.Inject(view);
            var controller = container.Resolve<TeacherModeViewController>();
            var input = view.GetComponentInChildren<InputField>();
            EngineLoop.RunFrame();

            var wrong = controller.RequestAccess().SuppressCancellationThrow().AsTask();
            EngineLoop.RunFrame();
            input.text = "1111";
            EngineLoop.RunFrame();
            Assert.False(wrong.IsCompleted);
            view.SetVisible(false);
            Assert.True(wrong.Result());

            var right = controller.RequestAccess().SuppressCancellationThrow().AsTask();
            EngineLoop.RunFrame();
            input.text = "4321";
            Assert.False(right.Result());
            Assert.Equal("1", container.Resolve<TeacherMode>().GetHumanizedCodeIndex());
            UnityEngine.Object.Destroy(view.gameObject);
        }

        [Fact]
        public void TheDataStorageManagerSavesAChangedStorageOnPause()
        {
            var file = Path.Combine(Path.GetTempPath(), "storage-" + Guid.NewGuid().ToString("N") + ".json");
            var storage = new FileBaseStorageWithId(new JsonObjectFileStorer(file), "save");
            var container = new DiContainer();
            DataStorageManagerInstaller.Install(container, new DataStorageManager.Settings());
            container.Bind<IFullDataStorage>().FromInstance(storage);
            var runner = new ContainerRunner(container);
            runner.Initialize();
            storage.SetString("level", "3");
            Assert.False(File.Exists(file));

            Application.SetPaused(true);
            Application.SetPaused(false);
            Assert.Contains("\"level\": \"3\"", File.ReadAllText(file));
            Assert.False(container.Resolve<DataStorageManager>().IsDirty("save"));

            var reloaded = new FileBaseStorageWithId(new JsonObjectFileStorer(file), "save");
            reloaded.Load();
            Assert.Equal("3", reloaded.GetString("level"));
            runner.Dispose();
            File.Delete(file);
        }
    }
}
