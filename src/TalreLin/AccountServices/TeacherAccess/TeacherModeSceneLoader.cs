/*
 * On a button press, loads a named scene through the transitioner once teacher mode is active; if
 * it is not, the teacher code is asked for first. A flag blocks overlapping requests.
 */
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using Cysharp.Threading.Tasks;
using TalreLin.Transitions;
using UnityEngine.SceneManagement;

namespace TalreLin.AccountServices.TeacherAccess
{
   public class TeacherModeSceneLoader : MonoBehaviour
   {
      [Inject] private TeacherModeViewController teacherAccess;
      [Inject] private TeacherMode teacherMode;
      [SerializeField, InjectOptional] private ScriptableSceneTransitioner transitioner;
      [SerializeField] public string sceneToLoad;
      [SerializeField] public Button button;
      [SerializeField] public bool isRequestAccessInProgress;

      private void Start()
      {
         this.button.onClick.AddListener(this.OnClick);
      }

      private void OnDestroy()
      {
         this.button.onClick.RemoveListener(this.OnClick);
      }

      private void OnClick()
      {
         this.RequestAccessAsync().Forget();
      }

      private async UniTask RequestAccessAsync()
      {
         if (this.isRequestAccessInProgress)
         {
            return;
         }

         // The flag stays set on the loading path, so later clicks are ignored while the
         // transition runs; it is cleared only when access is refused.
         this.isRequestAccessInProgress = true;
         bool teacherModeEnabled = this.teacherMode.Active;
         if (!teacherModeEnabled)
         {
            // SuppressCancellationThrow yields true when RequestAccess was cancelled, including
            // when the code view closes without a valid code, so the negation means access was
            // granted.
            teacherModeEnabled = !await this.teacherAccess.RequestAccess(this.GetCancellationTokenOnDestroy()).SuppressCancellationThrow();
         }

         if (teacherModeEnabled)
         {
            transitioner.Transition(async token =>
            {
               await SceneManager.LoadSceneAsync(sceneToLoad);
            });
         }
         else
         {
            this.isRequestAccessInProgress = false;
         }
      }
   }
}
