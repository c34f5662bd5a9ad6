/*
 * A clickable colored shape in the parent gate. It exposes its tint and sprite as properties and
 * re-raises the Unity Button's clicks as an OnClick event that carries the button itself.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TellaRel
{
    public class ParentGateButton : MonoBehaviour
    {
        public event ParentGateButtonEventHandler OnClick;

        [SerializeField]
        private Button button;

        [SerializeField]
        private Image shape;

        [SerializeField]
        private Image background;

        [SerializeField]
        private Image embossShadow;

        [SerializeField]
        private Image embossHighlight;

        /// <summary>
        /// Setting the color tints the background and both emboss layers the same; reading it
        /// returns only the background's color.
        /// </summary>
        public Color Color
        {
            get { return background.color; }
            set 
            {
                background.color = value;
                embossHighlight.color = value;
                embossShadow.color = value;
            }
        }

        public Sprite Shape
        {
            get { return shape.sprite; }
            set { shape.sprite = value; }
        }

        private void Start()
        {
            button.onClick.AddListener(OnClickHandler);
        }

        private void OnDestroy()
        {
            button.onClick.RemoveListener(OnClickHandler);
        }

        /// <summary>
        /// Passing the button itself lets one handler serve every button.
        /// </summary>
        private void OnClickHandler()
        {
            OnClick?.Invoke(this);
        }
    }
}
