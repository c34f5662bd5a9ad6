/*
 * Toggles a serialized view's visibility each time the button on the same game object is clicked.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TalreLin.AccountServices.Profiles.Views {
[RequireComponent(typeof(Button))]
public class ViewLauncher : MonoBehaviour {
	[SerializeField] private valrovia.ViewSystem.View view;

	private void Start() {
		GetComponent<Button>().onClick.AddListener(OnClick);
	}

	private void OnClick() {
		view.SetVisible(!view.Visible);
	}
}
}
