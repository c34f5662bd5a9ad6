/*
 * Records milestone events and posts them one at a time as JSON to a configured endpoint.
 * Undelivered events wait in a queue that is mirrored to a JSON file under persistentDataPath.
 * TriggerMilestoneEvent builds an event from the current session and profile, enqueues it, writes
 * the file and starts a send loop. The loop posts the head of the queue, dequeues it and rewrites
 * the file only after success, and stops at the first failure. The constructor reloads the file
 * and starts the loop, so events left from an earlier run are sent first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Cysharp.Threading.Tasks;
using TellaRel.Service;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace TellaRel.Events
{
    public class RalvaniaEventManager
    {
        private TellaRelManager tellaRelManager;
        private string endpoint;
        private ConcurrentQueue<RalvaniaUserEvent> unsentEvents;
        private bool sending;
        private string pathToQueuedRalvaniaEvents => Path.Combine(Application.persistentDataPath, "queuedRalvaniaEvents.json");

        /// <summary>
        /// Reloads from disk when the field is null, so callers of the property get the persisted
        /// queue.
        /// </summary>
        private ConcurrentQueue<RalvaniaUserEvent> UnsentEvents
        {
            get
            {
                if (unsentEvents == null)
                {
                    LoadUnsentEvents();
                }

                return unsentEvents;
            }
        }

        public RalvaniaEventManager(TellaRelManager tellaRelManager, string endpoint)
        {
            this.tellaRelManager = tellaRelManager;
            this.endpoint = endpoint;
            LoadUnsentEvents();
            // Fire-and-forget: the constructor returns at once while events left from an earlier
            // run are posted in the background.
            TrySendUnsentEvents().Forget();
        }

        public void TriggerMilestoneEvent(string milestone_name)
        {
            if (tellaRelManager == null)
            {
                throw new InvalidOperationException("RalvaniaEventManager is not initialised!");
            }

            RalvaniaUserEvent newEvent = CreateUserEvent(milestone_name);
            // The event is written to disk before any send is tried, so it is kept even if the
            // upload fails or the app stops.
            unsentEvents.Enqueue(newEvent);
            SaveUnsentEvents();
            TrySendUnsentEvents().Forget();
        }

        private RalvaniaUserEvent CreateUserEvent(string milestone_name)
        {
            // Needs an active session and a current profile, because the user id, profile id and
            // nickname are read here; user_properties is sent empty, and every milestone gets the
            // same event_type.
            RalvaniaUserEvent userEvent = new RalvaniaUserEvent()
                                        {
                                            event_type = "[FAM] Milestone Reached",
                                            user_id = tellaRelManager.Session.GetUserId(),
                                            user_properties = new Dictionary<string, string>(),
                                            event_properties = new Dictionary<string, string>
                                                               {
                                                                   { "profile_id", tellaRelManager.ProfileManager.Current.Id },
                                                                   { "app_name", Application.identifier },
                                                                   { "milestone_name", milestone_name },
                                                                   { "player_name", tellaRelManager.ProfileManager.Current.Nickname },
                                                                   { "app_version", Application.version },
                                                               }
                                        };
            return userEvent;
        }

        private UnityWebRequest CreateRequest(RalvaniaUserEvent ralvaniaEvent)
        {
            UnityWebRequest request = new UnityWebRequest(endpoint, "POST");
            // The access token is read each time a request is built, so a retried event goes out
            // with whatever token the session holds at that moment.
            request.SetRequestHeader("Authorization", "Bearer " + tellaRelManager.Session.Data.token.AccessToken);
            request.SetRequestHeader("Content-Type", "application/json");

            // Serialized with the RalvaniaUserEvent property names as they stand, so the body keys
            // are event_type, user_id, user_properties and event_properties.
            string json = JsonConvert.SerializeObject(ralvaniaEvent);
            UploadHandler uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json))
                                          {
                                              contentType = "application/json"
                                          };
            request.uploadHandler = uploadHandler;
            return request;
        }

        private async UniTaskVoid TrySendUnsentEvents()
        {
            // One send loop at a time, so the head event is sent and dequeued once; a loop that
            // is running picks up events queued meanwhile.
            if (sending)
            {
                return;
            }

            sending = true;
            try
            {
                // Example: with A, B and C queued, A posts fine and is dequeued and saved; B
                // fails, so the loop breaks, and B and C stay queued and on disk until
                // TrySendUnsentEvents runs again.
                while (UnsentEvents.Count > 0)
                {
                    if (UnsentEvents.TryPeek(out RalvaniaUserEvent nextEvent))
                    {
                        var successUploading = await SendEvent(nextEvent);

                        if (!successUploading)
                        {
                            break;
                        }

                        // Dequeuing only after success keeps a failed send at the head, and
                        // rewriting the file after each removal stops a delivered event from being
                        // sent again after a restart.
                        UnsentEvents.TryDequeue(out _);
                        SaveUnsentEvents();
                    }
                }
            }
            finally
            {
                sending = false;
            }
        }

        private void SaveUnsentEvents()
        {
            var json = "";
            try
            {
                // The whole queue is written each time; errors are logged and not rethrown, so the
                // in-memory queue keeps working even when the file can't be written.
                json = JsonConvert.SerializeObject(UnsentEvents);
                File.WriteAllText(pathToQueuedRalvaniaEvents, json);
            }
            catch (Exception e)
            {
                Debug.LogException(new Exception("SaveUnsentEvents decoding json:"+json+"  Exception:"+e));
            }
        }

        private void LoadUnsentEvents()
        {
            var json = "";
            try
            {
                if (File.Exists(pathToQueuedRalvaniaEvents))
                {
                    json = File.ReadAllText(pathToQueuedRalvaniaEvents);
                    // The file holds the queue in order, head first, as SaveUnsentEvents wrote it.
                    unsentEvents = JsonConvert.DeserializeObject<ConcurrentQueue<RalvaniaUserEvent>>(json);
                }
                else
                {
                    unsentEvents = new ConcurrentQueue<RalvaniaUserEvent>();
                }
            }
            catch (Exception e)
            {
                Debug.LogException(new Exception("LoadUnsentEvents decoding json:"+json+"  Exception:"+e));
                // An unreadable queue starts empty, so new events can still be queued and sent.
                unsentEvents = new ConcurrentQueue<RalvaniaUserEvent>();
            }
        }

        private async UniTask<bool> SendEvent(RalvaniaUserEvent ralvaniaEvent)
        {
            using (var request = CreateRequest(ralvaniaEvent))
            {
                try
                {
                    // Only an exception from awaiting the request counts as a failure; a request
                    // that completes without throwing is treated as delivered.
                    await request.SendWebRequest();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    // Wraps the request so the log also shows its method, status code, headers and
                    // response text.
                    Debug.LogException(new WebRequestErrorException(request));
                    // The event stays queued and is sent again on the next try.
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// The payload posted for each event; its property names become the JSON keys unchanged.
    /// </summary>
    public class RalvaniaUserEvent
    {
        public string event_type { get; set; }
        public string user_id { get; set; }
        public Dictionary<string, string> user_properties { get; set; }
        public Dictionary<string, string> event_properties { get; set; }
    }
}
