// Stand-ins for the engine's UnityEngine.UI and EventSystems controls: they keep their state and
// raise their events; nothing is drawn. The text player reads and drives them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = string.Empty;
        public int fontSize { get; set; } = 14;
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;

        /// <summary>
        /// This stub only records the selection and raises no select or deselect events; the
        /// engine's EventSystem.SetSelectedGameObject sends them.
        /// </summary>
        public virtual void Select() => EventSystem.current.selected = gameObject;

        /// <summary>
        /// This stub checks only the control's own flag and its enabled state; the engine also
        /// treats a control as not interactable when an enclosing CanvasGroup has interactable set
        /// to false.
        /// </summary>
        public bool IsInteractable() => interactable && enabled;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (isActiveAndEnabled && IsInteractable()) onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        private bool on;
        private ToggleGroup toggleGroup;

        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public ToggleGroup group
        {
            get => toggleGroup;
            set
            {
                toggleGroup?.toggles.Remove(this);
                toggleGroup = value;
                toggleGroup?.toggles.Add(this);
            }
        }

        public bool isOn
        {
            get => on;
            set => Set(value, true);
        }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        private void Set(bool value, bool notify)
        {
            if (on == value) return;
            if (!value && toggleGroup != null && !toggleGroup.allowSwitchOff && toggleGroup.toggles.All(t => t == this || !t.isOn)) return;
            on = value;
            if (value && toggleGroup != null)
                foreach (var other in toggleGroup.toggles.Where(t => t != this && t.isOn).ToList())
                    other.isOn = false;
            if (notify) onValueChanged.Invoke(on);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (isActiveAndEnabled && IsInteractable()) isOn = !isOn;
        }
    }

    public class ToggleGroup : UIBehaviour
    {
        internal readonly List<Toggle> toggles = new List<Toggle>();

        public bool allowSwitchOff { get; set; }

        public IEnumerable<Toggle> ActiveToggles() => toggles.Where(t => t.isOn);
    }

    public class InputField : Selectable
    {
        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        private string value = string.Empty;

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public int characterLimit { get; set; }
        public TouchScreenKeyboard touchScreenKeyboard { get; private set; }
        public TouchScreenKeyboardType keyboardType { get; set; }
        public bool isFocused { get; private set; }

        protected virtual void Start()
        {
        }

        public string text
        {
            get => value;
            set
            {
                var v = value ?? string.Empty;
                if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                if (this.value == v) return;
                this.value = v;
                onValueChanged.Invoke(v);
            }
        }

        /// <summary>
        /// In this stub focus and the keyboard come at once, and a keyboard opens on any platform;
        /// the engine focuses the field on a later update and opens a keyboard only where the
        /// device has one.
        /// </summary>
        public void ActivateInputField()
        {
            isFocused = true;
            touchScreenKeyboard = TouchScreenKeyboard.Open(value);
        }

        /// <summary>The user types the text and ends the edit, as the text player's "type" does.</summary>
        public void Type(string input)
        {
            ActivateInputField();
            text = input;
            isFocused = false;
            if (touchScreenKeyboard != null) touchScreenKeyboard.status = TouchScreenKeyboard.Status.Done;
            onEndEdit.Invoke(value);
        }
    }

    public class Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            public OptionData(string text)
            {
                this.text = text;
            }

            public string text { get; set; }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int>
        {
        }

        private int index;

        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        public int value
        {
            get => index;
            set
            {
                var v = options.Count == 0 ? 0 : Mathf.Clamp(value, 0, options.Count - 1);
                if (v == index) return;
                index = v;
                onValueChanged.Invoke(index);
            }
        }

        public void SetValueWithoutNotify(int input) => index = options.Count == 0 ? 0 : Mathf.Clamp(input, 0, options.Count - 1);

        public void AddOptions(List<string> newOptions) => options.AddRange(newOptions.Select(o => new OptionData(o)));
    }

    public class ScrollRect : UIBehaviour
    {
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
    }

    public class GridLayoutGroup : LayoutGroup
    {
    }

    public class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }
}

namespace UnityEngine
{
    public class RectOffset
    {
        public int top;
    }

    public sealed class Canvas : Behaviour
    {
        public static void ForceUpdateCanvases()
        {
        }
    }

    public enum TouchScreenKeyboardType
    {
        Default,
        ASCIICapable,
        NumbersAndPunctuation,
        URL,
        NumberPad,
        PhonePad,
        NamePhonePad,
        EmailAddress
    }

    /// <summary>The device's on-screen keyboard; the text player's "type" closes it as done.</summary>
    public class TouchScreenKeyboard
    {
        public enum Status
        {
            Visible,
            Done,
            Canceled,
            LostFocus
        }

        public static bool visible { get; private set; }
        public string text { get; set; }
        public bool active { get; set; } = true;
        public Status status { get; set; } = Status.Visible;

        public static TouchScreenKeyboard Open(string text) => new TouchScreenKeyboard { text = text };
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        private static EventSystem instance;

        public static EventSystem current
        {
            get
            {
                // When no EventSystem exists, this stub creates one; the engine's
                // EventSystem.current gives null instead.
                if (!instance) instance = new GameObject("EventSystem").AddComponent<EventSystem>();
                return instance;
            }
            set => instance = value;
        }

        internal GameObject selected;
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public GameObject pointerPress { get; set; }
    }

    public interface IEventSystemHandler
    {
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IBeginDragHandler : IEventSystemHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IEndDragHandler : IEventSystemHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }
}
