/*
 * Shows a spinner overlay around a loading step. Each static Start clones the prefab from
 * Resources, fills in either a coroutine operation or a cancellable task, and begins. The clone
 * survives scene loads, shows the spinner, waits 0.35 s, runs the step, waits the extra pause,
 * hides the spinner, waits 0.3 s and then destroys itself.
 */
using System;
using System.Collections;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Object = UnityEngine.Object;
using valrovia.ViewSystem;

namespace TellaRel
{
    public class SceneTransitioner : MonoBehaviour
    {
        const string sceneTransitionerPrefabResourcePath = "SceneTransitioner";
        Func<YieldInstruction> operation;
        Func<CancellationToken, IProgress<float>, UniTask> task;
        CancellationToken cancellationToken;
        IProgress<float> progress;
        [SerializeField] View spinnerScreen;
        [SerializeField] float pause;

        public static void Start(Func<YieldInstruction> loadOperation, float pause = 0f)
        {
            var loader = Instantiate(Resources.Load<SceneTransitioner>(sceneTransitionerPrefabResourcePath));
            loader.operation = loadOperation;
            loader.pause = pause;
            loader.StartTransition();
        }

        public static void Start(Func<CancellationToken, IProgress<float>, UniTask> task, CancellationToken cancellationToken = default, IProgress<float> progress = null, float pause = 0f)
        {
            var loader = Instantiate(Resources.Load<SceneTransitioner>(sceneTransitionerPrefabResourcePath));
            loader.pause = pause;
            loader.task = task;
            loader.cancellationToken = cancellationToken;
            loader.progress = progress;
            loader.StartTransition();
        }

        /// <summary>
        /// Awake runs inside Instantiate, before Start sets any fields, so the spinner is hidden
        /// from the first frame.
        /// </summary>
        void Awake()
        {
            spinnerScreen.Visible = false;
        }

        public void StartTransition()
        {
            // Keeps the overlay alive while the loading step replaces the current scene.
            DontDestroyOnLoad(gameObject);
            // A task takes precedence; otherwise operation must be set, or invoking it in the
            // coroutine throws.
            if (task != null)
            {
                // The task is not awaited here; cancellation is swallowed, and TransitionTask
                // destroys the object by itself.
                TransitionTask().SuppressCancellationThrow();
            }
            else
            {
                StartCoroutine(TransitionCoroutine());
            }
        }

        IEnumerator TransitionCoroutine()
        {
            spinnerScreen.SetVisible(true);
            yield return new WaitForSeconds(0.35f);
            // A returned instruction such as an AsyncOperation holds the coroutine until it
            // finishes.
            yield return operation();
            yield return new WaitForSeconds(pause);
            spinnerScreen.SetVisible(false);
            yield return new WaitForSeconds(0.3f);
            Destroy(gameObject);
        }

        async UniTask TransitionTask()
        {
            // Links the caller's token with this object's destroy token, so either one stops the
            // delays; the object goes when the transition ends, cancelled or not.
            using var cancellationToken = CancellationTokenSource.CreateLinkedTokenSource(this.cancellationToken, this.GetCancellationTokenOnDestroy());
            try
            {
                spinnerScreen.SetVisible(true);
                await UniTask.Delay(350, cancellationToken: cancellationToken.Token);
                // Cancellation inside the task is swallowed, so the later delays still run unless
                // the linked token is cancelled.
                await task(cancellationToken.Token, progress).SuppressCancellationThrow();
                await UniTask.Delay(TimeSpan.FromSeconds(pause), cancellationToken: cancellationToken.Token);
                spinnerScreen.SetVisible(false);
                await UniTask.Delay(300, cancellationToken: cancellationToken.Token);
            }
            finally
            {
                // The destroy token may already have fired; Unity's bool check is false for a
                // destroyed object.
                if (this)
                {
                    Destroy(gameObject);
                }
            }
        }
    }
}
