/*
 * Three xUnit tests drive account-service pieces on their own rather than through the whole app.
 * The first wires a teacher-code view and its controller into a DiContainer by hand. The second
 * installs a data storage manager into a container run by a ContainerRunner. The third feeds a
 * profile selector view plain data. Each test builds its own GameObjects, containers and temporary
 * files, and destroys or deletes them at its end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using TalreLin.AccountServices.Profiles.Views;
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
        /// <summary>
        /// The settings hold one code, 4321, so any other typed code must leave the request open
        /// until the view closes.
        /// </summary>
        [Fact]
        public void OnlyTheAskedTeacherCodeOpensTeacherAccess()
        {
            var view = new GameObject("TeacherCodeView").AddComponent<TeacherCodeView>();
            var container = new DiContainer();
            container.BindInstance(new TeacherMode.Settings { codes = new List<int> { 4321 } });
            container.Bind<TeacherMode>().AsSingle();
            container.BindInterfacesAndSelfTo<TeacherModeViewController>().AsSingle();
            container.BindInstance(view);
            // The view is bound and also injected by hand, because it was made with AddComponent
            // rather than by the container.
            container.Inject(view);
            var controller = container.Resolve<TeacherModeViewController>();
            var input = view.GetComponentInChildren<InputField>();
            EngineLoop.RunFrame();

            // SuppressCancellationThrow turns cancellation into a true result, so true below means
            // the request was cancelled and false means it was granted.
            var wrong = controller.RequestAccess().SuppressCancellationThrow().AsTask();
            EngineLoop.RunFrame();
            input.text = "1111";
            EngineLoop.RunFrame();
            // A wrong code neither grants nor ends the request; it stays pending.
            Assert.False(wrong.IsCompleted);
            // Hiding the view is what cancels the pending request, so its result is true.
            view.SetVisible(false);
            Assert.True(wrong.Result());

            var right = controller.RequestAccess().SuppressCancellationThrow().AsTask();
            EngineLoop.RunFrame();
            // Typing the one configured code completes the request without a frame in between,
            // giving false, that is, not cancelled.
            input.text = "4321";
            Assert.False(right.Result());
            // The asserted "1" belongs to 4321, the first and only code in the settings list.
            Assert.Equal("1", container.Resolve<TeacherMode>().GetHumanizedCodeIndex());
            UnityEngine.Object.Destroy(view.gameObject);
        }

        [Fact]
        public void TheDataStorageManagerSavesAChangedStorageOnPause()
        {
            // A fresh file name in the temp folder keeps runs apart, and the file must not exist
            // yet for the assertion before the pause.
            var file = Path.Combine(Path.GetTempPath(), "storage-" + Guid.NewGuid().ToString("N") + ".json");
            var storage = new FileBaseStorageWithId(new JsonObjectFileStorer(file), "save");
            var container = new DiContainer();
            DataStorageManagerInstaller.Install(container, new DataStorageManager.Settings());
            // This storage is the one the manager tracks under the id "save", as the
            // IsDirty("save") check below relies on.
            container.Bind<IFullDataStorage>().FromInstance(storage);
            var runner = new ContainerRunner(container);
            runner.Initialize();
            var otherFile = file + ".other";
            var other = new FileBaseStorageWithId(new JsonObjectFileStorer(otherFile), "other");
            var manager = container.Resolve<DataStorageManager>();
            // The second storage joins the manager under the key "progress", which Remove uses
            // later.
            manager.Add(other, "progress");
            storage.SetString("level", "3");
            other.SetString("stars", "5");
            // Setting values only marks storages changed; nothing reaches disk before the pause.
            Assert.False(File.Exists(file));

            // Pausing is the trigger for saving, so both files exist with their values once it has
            // happened.
            Application.SetPaused(true);
            Application.SetPaused(false);
            Assert.Contains("\"level\": \"3\"", File.ReadAllText(file));
            Assert.Contains("\"stars\": \"5\"", File.ReadAllText(otherFile));
            // After the save the "save" storage no longer counts as changed.
            Assert.False(manager.IsDirty("save"));

            // The new value is set before removal, so the assertion below shows that Remove writes
            // out a storage's pending change before dropping it.
            other.SetString("stars", "6");
            manager.Remove("progress");
            Assert.Contains("\"stars\": \"6\"", File.ReadAllText(otherFile));
            Assert.False(manager.Contains(other));

            // A separate storage on the same file proves the saved JSON loads back.
            var reloaded = new FileBaseStorageWithId(new JsonObjectFileStorer(file), "save");
            reloaded.Load();
            Assert.Equal("3", reloaded.GetString("level"));
            runner.Dispose();
            File.Delete(file);
            File.Delete(otherFile);
        }

        [Fact]
        public void RemovingAProfileBeforeTheSelectedOneKeepsTheSelection()
        {
            // Index example: the list is ana, leo, mia, zoe, and mia sits at index 2.
            var selector = new GameObject("ProfileSelectorView").AddComponent<ProfileSelectorView>();
            selector.Populate(new[] { "ana", "leo", "mia", "zoe" }.Select(id => new ProfileViewData { id = id, name = id }));
            selector.SelectProfile("mia");
            // Removing ana moves mia to index 1, and the selection must follow the id rather than
            // stay at the old index.
            selector.RemoveProfile("ana");
            Assert.Equal("mia", selector.ProfileId);
            // Removing the selected mia falls back to leo, the profile before it.
            selector.RemoveProfile("mia");
            Assert.Equal("leo", selector.ProfileId);
            UnityEngine.Object.Destroy(selector.gameObject);
        }
    }
}
