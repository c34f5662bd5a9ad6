/*
 * Runs the whole app end to end. AppFixture points the app's backend settings at a local
 * BackendServer, starts the intro scene with a named data folder, drives the UI through TextPlayer
 * commands and reads the screen back as text. xUnit gives AppFlowTests one shared fixture, so the
 * server, the log and the data root last across all tests. Each test begins with Start, which
 * first tears down the previous run. A test that changes a global switch (store approval,
 * reachability) sets it back in a finally block. Starting twice with the same data name reuses
 * that folder, which is how tests check what survives a restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TellaRel.Backend;
using TellaRel.Backend.Stub;
using TellaRel.Demo;
using TellaRel.Events;
using TellaRel.Host;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.SceneManagement;
using Xunit;

namespace TellaRel.Tests
{
    /// <summary>The app from its start scene, as the installer joins it, against the backend stand-in on a free port.</summary>
    public sealed class AppFixture : IDisposable
    {
        /// <summary>
        /// One server serves every test of the class; its Events list keeps what all of them
        /// posted.
        /// </summary>
        public readonly BackendServer Server;
        /// <summary>
        /// Each fixture gets its own folder under the temp path, holding the settings override and
        /// every data folder that Start names.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "app-" + Guid.NewGuid().ToString("N"));
        private string TestResources => Path.Combine(root, "Resources");
        /// <summary>
        /// Collects every Unity log message from all tests; Shows prints its tail when an assertion
        /// fails.
        /// </summary>
        public readonly List<string> Log = new List<string>();

        public AppFixture()
        {
            Server = new BackendServer(BackendFixture.FreePort());
            Server.Start();
            var url = "http://127.0.0.1:" + Server.Port;
            Directory.CreateDirectory(TestResources);
            File.WriteAllText(Path.Combine(TestResources, "BackendSettings.json"), File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", "BackendSettings.json")).Replace("http://127.0.0.1:5757", url));
            // Inserting at index 0 makes this folder searched first, so its BackendSettings.json
            // wins over the shipped one.
            Resources.Roots.Insert(0, TestResources);
            SceneTable.Register();
            Application.logMessageReceived += (message, _, _) => Log.Add(message);
        }

        public TellaRelManager Manager => UnityEngine.Object.FindObjectOfType<TellaRelManager>();

        /// <summary>A start of the app with the data folder of that name.</summary>
        public void Start(string data)
        {
            // The previous run is closed first, so objects kept across loads from the last test
            // cannot answer this one.
            Close();
            // The same name gives the same folder, so a second Start("subscriber") sees the first
            // one's saved data.
            Application.persistentDataPath = Path.Combine(root, data);
            SceneManager.LoadSceneAsync("TellaRelIntro");
            // 3.5 seconds lets the intro scene load and the app reach its first screen before a
            // test looks.
            Frames(3.5);
        }

        public void Do(params string[] commands)
        {
            // Each command runs at least 0.3 seconds of frames, or longer when TextPlayer.Execute
            // returns more; "wait 3" relies on that.
            foreach (var command in commands) Frames(Math.Max(TextPlayer.Execute(command), 0.3));
        }

        /// <summary>
        /// The condition never becomes true, so this always runs the full span of frames.
        /// </summary>
        public void Frames(double seconds) => Engine.RunUntil(() => false, seconds);

        /// <summary>
        /// The current UI as text, the form the Shows checks search, such as priceText "$4.99".
        /// </summary>
        public string Screen => TextPlayer.Show();

        /// <summary>
        /// The last start's objects go as its process would: scene objects first, then those kept
        /// across loads; the profile played is no longer played, so its synchronizers
        /// no longer answer the device, nor its deep-link listeners the links.
        /// </summary>
        private static void Close()
        {
            // The list is taken before destroying, so the scenes are not walked while their
            // objects go.
            foreach (var old in SceneManager.GetAllScenes().SelectMany(s => s.GetRootGameObjects()).ToList())
                UnityEngine.Object.DestroyImmediate(old);
            // Managers that outlive a scene load are found separately; the profile session is torn
            // down and the deep-link manager disposed before the object is destroyed.
            foreach (var old in UnityEngine.Object.FindObjectsOfType<TellaRelManager>())
            {
                old.ProfileSessionManager?.GetCurrent()?.TearDown();
                old.DeepLinkManager?.Dispose();
                UnityEngine.Object.DestroyImmediate(old.gameObject);
            }
            foreach (var old in UnityEngine.Object.FindObjectsOfType<DemoGameManager>()) UnityEngine.Object.DestroyImmediate(old.gameObject);
        }

        /// <summary>
        /// The resources folder is taken off the search roots so the shipped settings apply again
        /// after this class.
        /// </summary>
        public void Dispose()
        {
            Close();
            Resources.Roots.Remove(TestResources);
            Server.Dispose();
        }
    }

    public class AppFlowTests : IClassFixture<AppFixture>
    {
        private readonly AppFixture app;

        public AppFlowTests(AppFixture app)
        {
            this.app = app;
        }

        private void Shows(string text)
        {
            var screen = app.Screen;
            // When the log holds fewer than 30 lines, Skip gets a negative count and returns the
            // whole log.
            Assert.True(screen.Contains(text), "missing " + text + " on\n" + screen + "\n" + string.Join("\n", app.Log.Skip(app.Log.Count - 30)));
        }

        /// <summary>
        /// Signs in through the already-purchased view; the tests that call it then type the birth
        /// year.
        /// </summary>
        private void SignInAsTheSubscriber()
        {
            app.Do("click alreadyPurchasedButton", "wait 1", "click alreadyPurchasedView/loginButton", "wait 3");
        }

        [Fact]
        public void TheFirstStartOffersThePlansAtTheStoresPrices()
        {
            app.Start("first");
            Assert.Contains(app.Log, l => l.StartsWith("Analytics: Open App"));
            // $35.99 and $4.99 are the two plan prices on the offer screen, $59.99 the one-time
            // price; the first start with no account runs as the stub user.
            Shows("priceText \"$35.99\"");
            Shows("priceText \"$4.99\"");
            Shows("oneTimePurchaseAppPrice \"$59.99\"");
            Assert.True(app.Manager.Session.Data.IsStubUser);
        }

        [Fact]
        public void APurchaseNeedsAnAdultsBirthYearAndTheStoreAnswersUnpaidUnlessATestApproves()
        {
            app.Start("buy");
            // 2020 makes the player a child, so the parents gate stays on screen.
            app.Do("click buySubscriptionButton", "type inputField 2020");
            Shows("ParentsGateDialog");
            app.Do("type inputField 1980", "wait 1");
            Assert.Contains("Store: payment declined for com.tellarel.app__tellarel_yearly", app.Log);
            Assert.DoesNotContain("ParentsGateDialog", app.Screen);
            Shows("buySubscriptionButton [button]");

            BillingStandIn.ApprovePurchases(true);
            try
            {
                app.Do("click buyOneTimeButton", "type inputField 1980", "wait 2");
                Assert.Equal(SessionData.AccessType.OneTimePurchase, app.Manager.Session.Data.accessType);
            }
            finally
            {
                BillingStandIn.ApprovePurchases(false);
            }
        }

        [Fact]
        public void TheSubscriberSignsInPlaysAProfileWhoseScoreIsKeptAndPostsAMilestone()
        {
            app.Start("subscriber");
            SignInAsTheSubscriber();
            // Birth year, nickname Mia and validation create the profile; two clicks on
            // incrementScore give score 2 with version 0.
            app.Do("type inputField 1980", "wait 2", "type nickname Mia", "click validateButton", "wait 2", "click incrementScore", "click incrementScore", "wait 1");
            Shows("scoreText \"score 2, version 0\"");
            Shows("syncText \"Synchronized\"");
            // The button must sit inside its parent's rect and not at the origin, so the layout
            // placed it.
            var button = UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Button>().First(b => b.name == "incrementScore").transform;
            var area = ((RectTransform)button.parent).rect;
            Assert.NotEqual(Vector3.zero, button.localPosition);
            Assert.InRange(button.localPosition.x, area.xMin, area.xMax);
            Assert.InRange(button.localPosition.y, area.yMin, area.yMax);
            // Both milestones reach the server; only two_points is checked here, and the full
            // order is checked below.
            app.Manager.RalvaniaEventManager.TriggerMilestoneEvent("two_points");
            app.Manager.RalvaniaEventManager.TriggerMilestoneEvent("second");
            app.Frames(1);
            Assert.Contains(app.Server.Events, e => (string)e["event_properties"]["milestone_name"] == "two_points");

            // A milestone the server could not take stays queued until a later start sends it; a
            // queue file cut short is started afresh.
            var endpoint = app.Manager.BackendSettings.RalvaniaEventEndpoint;
            var queue = Path.Combine(Application.persistentDataPath, "queuedRalvaniaEvents.json");
            // A free port has nothing listening, so the send fails and "kept" is written to the
            // queue file.
            new RalvaniaEventManager(app.Manager, "http://127.0.0.1:" + BackendFixture.FreePort() + "/api/events").TriggerMilestoneEvent("kept");
            app.Frames(1);
            Assert.Contains("kept", File.ReadAllText(queue));
            // A manager made with the real endpoint sends the queued "kept" without a new trigger.
            new RalvaniaEventManager(app.Manager, endpoint);
            app.Frames(1);
            // "[{" is unreadable JSON; the next manager starts an empty queue and still posts
            // "after".
            File.WriteAllText(queue, "[{");
            new RalvaniaEventManager(app.Manager, endpoint).TriggerMilestoneEvent("after");
            app.Frames(1);
            // The order holds because the queue keeps "kept" ahead of the later "after".
            Assert.Equal(new[] { "two_points", "second", "kept", "after" }, app.Server.Events.Select(e => (string)e["event_properties"]["milestone_name"]));

            // Restarting with the same data folder must show the score saved before, 2 at version
            // 0.
            app.Start("subscriber");
            app.Frames(3);
            Shows("scoreText \"score 2, version 0\"");

            // The profile is deleted elsewhere first, so deleting it here fails.
            using (var http = new System.Net.Http.HttpClient())
            {
                // The app's own access token lets this client delete the current profile on the
                // server directly.
                http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", app.Manager.Session.Data.token.AccessToken);
                Assert.True(http.DeleteAsync("http://127.0.0.1:" + app.Server.Port + "/profiles/" + app.Manager.ProfileManager.Current.Id).Result.IsSuccessStatusCode);
            }
            // The app then deletes a profile the server no longer has; the request fails.
            app.Do("click deleteAllProfilesButton", "wait 1");
            // The failed delete must not leave the spinner showing.
            Assert.False(app.Manager.Spinner.Visible);
        }

        [Fact]
        public void AStudentPassLinkIsRedeemedAndAnUnknownOneIsRefused()
        {
            app.Start("pass");
            app.Do("link com.tellarel.app://studentpasses/?userId=" + app.Manager.Session.GetUserId());
            Assert.DoesNotContain(app.Log, l => l.Contains("NullReferenceException"));
            app.Do("link com.tellarel.app://studentpasses/4f6c2a10-0000-4000-8000-0000000000a1/enroll?token=NO-SUCH", "wait 1");
            Shows("Error #4041");
            // CLASS-2026 is the token the server accepts for this pass, unlike NO-SUCH, which gave
            // Error #4041; the alert is dismissed first.
            app.Do("click AlertDialog/button", "link com.tellarel.app://studentpasses/4f6c2a10-0000-4000-8000-0000000000a1/enroll?token=CLASS-2026", "wait 3");
            Assert.Equal(SessionData.AccessType.StudentPass, app.Manager.Session.Data.accessType);
            Shows("expirationDateText \"Your student pass expires in 364 days\"");
            Shows("appName \"Numbers\"");
        }

        [Fact]
        public void AFreePlayerWhoSkipsPaymentPlaysAndMeetsTheAppsHubPastTheThreshold()
        {
            // All four starts reuse the data folder "free", so the count of sessions grows.
            for (var session = 1; session <= 4; session++)
            {
                app.Start("free");
                app.Do("click skipPaymentButton", "wait 3");
                // The first three sessions open the demo game; the fourth is past the threshold
                // and opens the apps hub.
                Shows(session <= 3 ? "[scene DemoGame]" : "[scene TellaRelAppsHub]");
                // On the first session the player who skipped payment gets a profile with id
                // "auto".
                if (session == 1) Assert.Equal("auto", app.Manager.ProfileSessionManager.GetCurrent().Profile.Id);
            }
        }

        [Fact]
        public void AnOfflineStartWaitsForTheConnection()
        {
            // Reachability is global, so the finally block below restores it even if an assertion
            // fails.
            Application.internetReachability = NetworkReachability.NotReachable;
            try
            {
                app.Start("offline");
                Shows("not connected to the internet");
                // Dismissing the alert while still offline brings the same message back.
                app.Do("click AlertDialog/button");
                Shows("not connected to the internet");
            }
            finally
            {
                Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            }
            // Once the connection is back, dismissing the alert lets the start go on to the offer
            // screen with its prices.
            app.Do("click AlertDialog/button", "wait 2");
            Shows("priceText \"$4.99\"");
        }
    }
}
