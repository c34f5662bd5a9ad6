using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace valrovia.ViewSystem
{
    public interface IView
    {
        bool Visible { get; set; }
        void SetVisible(bool visible);
    }

    public enum ViewState
    {
        Hidden,
        Showing,
        Visible,
        Hiding
    }

    /// <summary>
    /// A part of the screen shown and hidden through its CanvasGroup; SetVisible plays the view's
    /// animation and its handlers' before the change settles. Its object stays active either way.
    /// </summary>
    [RequireComponent(typeof(CanvasGroup))]
    public class View : MonoBehaviour, IView
    {
        [SerializeField] protected bool visible;

        private Coroutine running;

        public ViewState State { get; private set; }

        public bool Visible
        {
            get => visible;
            set
            {
                visible = value;
                State = value ? ViewState.Visible : ViewState.Hidden;
                Apply();
            }
        }

        public virtual void Start()
        {
            Visible = visible;
        }

        public void SetVisible(bool visible)
        {
            if (!gameObject.activeInHierarchy)
            {
                Visible = visible;
                return;
            }
            if (running != null) StopCoroutine(running);
            running = StartCoroutine(SetVisibleAsync(visible));
        }

        public IEnumerator SetVisibleAsync(bool visible)
        {
            this.visible = visible;
            State = visible ? ViewState.Showing : ViewState.Hiding;
            if (visible) Apply();
            yield return SetVisibleAnimation(visible);
            Visible = visible;
        }

        /// <summary>The show or hide animation: the handlers' on this object, one after another.</summary>
        public virtual IEnumerator SetVisibleAnimation(bool visible)
        {
            foreach (var handler in GetComponents<ViewHandler>())
            {
                yield return handler.SetVisibleAnimation(visible);
            }
        }

        private void Apply()
        {
            var group = GetComponent<CanvasGroup>();
            if (group == null) return;
            group.alpha = visible ? 1f : 0f;
            group.interactable = visible;
            group.blocksRaycasts = visible;
        }
    }

    /// <summary>
    /// Plays part of the animation of the view on its object.
    /// </summary>
    public class ViewHandler : MonoBehaviour
    {
        public virtual IEnumerator SetVisibleAnimation(bool visible)
        {
            yield break;
        }
    }
}

namespace valrovia
{
}
