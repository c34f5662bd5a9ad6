/*
 * Runs the student-pass menu scene. Start creates a hidden icon for each configured app, starts
 * one coroutine that loads the user's student-pass coupon, and slides the panel in. When the
 * coupon arrives, the icons of its included apps are shown and the remaining time is written. An
 * error or a null coupon falls back to freemium if freeplay is allowed. CloseView slides the panel
 * out and unloads the scene, and loading any other scene in the meantime also unloads it.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using TellaRel.Service;
using TellaRel.Localization;
using TellaRel.StudentPass;
using Ralvania.Profiles.Session;
using UniRx;
using UnityEngine.UI;
using UnityEngine.Localization;
using UnityEngine.ResourceManagement.Exceptions;
using UnityEngine.SceneManagement;


namespace TellaRel.StudentPass
{
    public class RalvaniaStudentPassViewController : MonoBehaviour
    {
        /// <summary>
        /// OnSceneLoaded ignores a scene with this name, and UnloadScene unloads the scene by this
        /// name.
        /// </summary>
        private const string StudentPassSceneName = "RalvaniaStudentPassMenu";

        [Space(10)] [SerializeField] private CanvasGroup backgroundCanvasGroup;
        [Space(10)] [SerializeField] private RectTransform rootCanvasRectTransform;
        [SerializeField] private ScrollRect scrollRect;
        [SerializeField] private RectTransform content;
        [SerializeField] private GameObject separator;
        [Space(10)] [SerializeField] private GameObject appPrefab;
        [SerializeField] private List<AppStudentPassItem> apps;
        [Space(10)] [SerializeField] private LocalizeText headerText;
        [SerializeField] private LocalizeText expirationDateText;
        /// <summary>
        /// Seconds per slide: each frame adds Time.deltaTime divided by this value to the progress.
        /// </summary>
        [SerializeField] private float animationDuration = 1f;

        private Coroutine loadStudentPassInfoRoutine = null;

        private TellaRelManager manager;

        private Dictionary<string, GameObject> iconsDictionary;

        /// <summary>
        /// Throws if no TellaRelManager exists, because the load, the close and the error path all
        /// use the manager.
        /// </summary>
        IEnumerator Start()
        {
            manager = FindObjectOfType<TellaRelManager>();
            if (manager == null)
            {
                throw new System.InvalidOperationException("TellaRelManager not found in scene.");
            }

            // Registered here and removed in OnDestroy, so that another scene loading while this
            // menu is open closes it.
            SceneManager.sceneLoaded += OnSceneLoaded;

            scrollRect.enabled = false;

            List<LayoutGroup> layoutGroups = new List<LayoutGroup>();
            iconsDictionary = new Dictionary<string, GameObject>();
            
            foreach (AppStudentPassItem appData in apps)
            {
                GameObject app =
                    GameObject.Instantiate(appPrefab, appData.GridLayoutGroup.transform);
                app.GetComponent<AppButton>().Initalize(this, manager, appData, false);

                if (!layoutGroups.Contains(appData.GridLayoutGroup))
                {
                    layoutGroups.Add(appData.GridLayoutGroup);
                }

                // Dictionary.Add throws on a repeated key, so each entry in apps needs a distinct
                // Name.
                iconsDictionary.Add(appData.Name, app);
                // The icon stays hidden until the loaded coupon includes this app.
                app.SetActive(false);
            }


            // Stopping any earlier load first keeps the controller to one load coroutine.
            KillStudentPassRoutine();
            loadStudentPassInfoRoutine = StartCoroutine(LoadStudentPassData());

            // The load is a separate coroutine, so the request and its animated dots run while the
            // panel slides in.
            yield return OpenAnimation();
            
        }

        IEnumerator OpenAnimation()
        {
            backgroundCanvasGroup.blocksRaycasts = true;
            backgroundCanvasGroup.alpha = 0;
            float height = rootCanvasRectTransform.sizeDelta.y;
            Vector2 closedPosition = new Vector2(0, -height);
            float animationProgress = 0;

            content.anchoredPosition = closedPosition;
            while (animationProgress < 1)
            {
                yield return null;
                animationProgress += Time.deltaTime / animationDuration;

                // LerpUnclamped lets the overshoot of OutBack carry the content a little past zero
                // before it settles.
                content.anchoredPosition =
                    Vector2.LerpUnclamped(closedPosition, 
                        Vector2.zero, 
                        OutBack(0, 
                            1, 
                            Mathf.Clamp01(animationProgress)));

                backgroundCanvasGroup.alpha = Mathf.Clamp01(animationProgress);
            }

            scrollRect.enabled = true;
        }

        IEnumerator CloseAnimation()
        {
            scrollRect.enabled = false;
            backgroundCanvasGroup.blocksRaycasts = false;
            
            float height = rootCanvasRectTransform.sizeDelta.y;
            Vector2 closedPosition = new Vector2(0, -height);
            float animationProgress = 1;

            // Runs the same curve from progress 1 down to 0, fading the background as the content
            // slides down; the scene unloads only after the slide ends.
            while (animationProgress > 0)
            {
                yield return null;
                animationProgress -= Time.deltaTime / animationDuration;

                backgroundCanvasGroup.alpha = Mathf.Clamp01(animationProgress);

                content.anchoredPosition =
                    Vector2.LerpUnclamped(closedPosition, 
                        Vector2.zero, 
                        OutBack(0, 
                            1, 
                            Mathf.Clamp01(animationProgress)));
            }

            UnloadScene();
        }

        public void CloseView()
        {
            StartCoroutine(CloseAnimation());
        }

        /// <summary>
        /// Overshooting ease: t becomes t - 1, and the result is delta * (t*t*(2.15t + 1.15) + 1) +
        /// from. With from 0 and to 1, input 0 gives 1*(-2.15 + 1.15) + 1 = 0. Input 0.8 gives
        /// 0.04*0.72 + 1 ≈ 1.03, which is past the target. Input 1 gives 1.
        /// </summary>
        private float OutBack(float from, float to, float t)
        {
            float delta = to - from;
            t = (t / 1) - 1;
            return delta * ((t) * t * (2.15f * t + 1.15f) + 1) + from;
        }
        
        /// <summary>
        /// Stops the load first so that its dots loop ends, then unloads this scene asynchronously
        /// and raises StudentPassMenuClosed if it has listeners.
        /// </summary>
        private void UnloadScene()
        {
            KillStudentPassRoutine();
            SceneManager.UnloadSceneAsync(StudentPassSceneName);
            manager.StudentPassMenuClosed?.Invoke();
        }
        
        /// <summary>
        /// Loading another scene closes the menu at once, without the closing slide.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == StudentPassSceneName)
            {
                return;
            }

            Debug.LogWarning(scene.name + " was loaded while RalvaniaStudentPassMenu was active. Unloading: RalvaniaStudentPassMenu");
            
            UnloadScene();
        }

        private void OnDestroy()
        {
            // sceneLoaded is static; without this removal it would keep calling into the destroyed
            // controller.
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        private IEnumerator LoadStudentPassData()
        {
            TellaRelManager ralvaniaManager = FindObjectOfType<TellaRelManager>();
            if (ralvaniaManager == null)
            {
                throw new OperationException("TellaRelManager not found!",null);
            }
           
            // Logged-out users get the not_authenticated header and no request is made, so all
            // icons stay hidden.
            if (!ralvaniaManager.IsUserLoggedIn)
            {
                headerText.StringReference.SetReference(headerText.StringReference.TableReference, "not_authenticated");
                yield break;
            }

            bool loading = true;
            TryGetStudentPassInfoOrUseCached()
                .Subscribe(studentPassCoupon =>
                {
                    loading = false;
                    if (studentPassCoupon == null)
                    {
                        OnErrorLoadingStudentPassData();
                        return;
                    }
                    SetRemainingDays(studentPassCoupon.RemainingTime());
                    EnableIconsForIncludedApps(studentPassCoupon.featureCoupon);
                }, e =>
                {
                    loading = false;
                    OnErrorLoadingStudentPassData();
                })
                .AddTo(this);
            
            string[] dots = { "<b>.</b>", "<b>..</b>", "<b>...</b>"};

            while (loading)
            {
                // Cycles the three dot strings at five steps a second: at Time.time 1.3 the index
                // is floor(6.5 % 3) = 0, and at 1.5 it is floor(7.5 % 3) = 1.
                expirationDateText.Text.text = dots[Mathf.FloorToInt((Time.time*5f) % dots.Length)];
                yield return null;
            }

        }


        /// <summary>
        /// A StudentPassException is replaced by the coupon cached in the session data; any other
        /// error reaches the subscriber's error callback.
        /// </summary>
        public System.IObservable<StudentPassFeatureCoupon> TryGetStudentPassInfoOrUseCached()
        {
            return manager.Service
                .GetStudentPassFeatureCoupon(manager.LoginAccessController.CurrentUserID)
                .Catch((StudentPassException ex) =>
                {
                    return UniRx.Observable.Return(manager.Session.Data.cachedStudentPassFeatureCoupon);
                });
        }
        
        private void EnableIconsForIncludedApps(FeatureCoupon featureCoupon)
        {
            // Enable all Icons from the includedApps list
            foreach (FeatureCouponItemGroup group in featureCoupon.itemGroups)
            {
                foreach (FeatureCouponItem item in group.items)
                {
                    // Items are matched to apps by comparing the item title with the app Name;
                    // titles with no configured app are skipped.
                    if (!iconsDictionary.ContainsKey(item.title))
                    {
                        continue;
                    }

                    iconsDictionary[item.title].SetActive(true);
                }
            }

            // Hide the separator unless active apps are found in at least two layout groups
            List<LayoutGroup> layoutGroups = new List<LayoutGroup>();
            foreach (AppStudentPassItem appData in apps)
            {
                // If the current app is not active, skip the iteration
                if (!iconsDictionary[appData.Name].activeSelf)
                {
                    continue;
                }

                if (!layoutGroups.Contains(appData.GridLayoutGroup))
                {
                    layoutGroups.Add(appData.GridLayoutGroup);
                }
            }

            // For example, active icons in groups A and B give two groups, so the separator stays;
            // icons only in A give one group, so it is hidden.
            if (layoutGroups.Count < 2)
            {
                separator.SetActive(false);
            }
        }


        private void OnErrorLoadingStudentPassData()
        {
            // With freeplay disabled nothing happens. Otherwise the user is downgraded to
            // freemium, the orientation is reapplied if so configured, and the current profile
            // session reloads.
            if(manager.Settings.FreeplayType != FreeplayType.disabled)
            {
                StudentPassUntility.DowngradeToFreemium(manager);
                if (manager.Settings.OrientationSettings.ForceOrientationOnIntroFlowComplete)
                {
                    manager.Settings.OrientationSettings.Apply();
                }
                manager.ProfileSessionManager.GetCurrent().Reload();
            }
        }


        void SetRemainingDays(System.TimeSpan remainingTime)
        {
            // Days counts whole days, truncated toward zero. So 2 days 3 hours shows the count 2,
            // 1 day 23 hours shows a day, and 5 hours shows today. A negative span shows expired,
            // even -5 hours, whose Days is 0.
            if (remainingTime.Days > 1)
            {
                expirationDateText.StringReference.SetReference(expirationDateText.StringReference.TableReference, "student_pass_expires_in_days");
                expirationDateText.UpdateArgument(remainingTime.Days);
            }
            else if (remainingTime.Days == 1)
            {
                expirationDateText.StringReference.SetReference(expirationDateText.StringReference.TableReference, "student_pass_expires_a_day");
            }
            else if (remainingTime.TotalSeconds > 0)
            {
                expirationDateText.StringReference.SetReference(expirationDateText.StringReference.TableReference, "student_pass_expires_today");
            }
            else
            {
                expirationDateText.StringReference.SetReference(expirationDateText.StringReference.TableReference, "student_pass_has_expired");
            }
        }


        void KillStudentPassRoutine()
        {
            if (loadStudentPassInfoRoutine != null)
            {
                StopCoroutine(loadStudentPassInfoRoutine);
            }
            loadStudentPassInfoRoutine = null;
        }
    }
}
