/*
 * Toggles its own view's visibility when the serialized button is clicked. When cancelOnDrag is
 * set, clicks are ignored while a drag is in progress.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using valrovia.ViewSystem;
using View = valrovia.ViewSystem.View;

namespace TalreLin.AccountServices.Profiles.Views {

[RequireComponent(typeof(View))]
public class ViewSwitcher : MonoBehaviour, IBeginDragHandler, IEndDragHandler {
	[SerializeField] private bool cancelOnDrag = true;
	[SerializeField] private Button button;
	private bool cancel;

	private void Start() {
		button.onClick.AddListener(OnClick);
	}

	private void OnDestroy() {
		button.onClick.RemoveListener(OnClick);
	}

	private void OnClick() {
		if (cancelOnDrag && cancel) return;

		var view = GetComponent<View>();
		view.SetVisible(!view.Visible);
	}

	public void OnBeginDrag(PointerEventData eventData) {
		// Drag start sets the cancel flag only when cancelOnDrag is on, and drag end clears it.
		// Clicks handled between the two therefore leave the view unchanged.
		cancel = cancelOnDrag;
	}

	public void OnEndDrag(PointerEventData eventData) {
		cancel = false;
	}
}
}
