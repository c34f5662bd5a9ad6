/*
 * View handler that plays one clip at the camera position when the view is shown and another when
 * it is hidden. It does no animation, and the coroutine ends at once.
 */
using System.Collections;
using UnityEngine;
using valrovia.ViewSystem;

namespace TalreLin.AccountServices.Profiles.Views {
public class ViewAudioHandler : ViewHandler {
	[SerializeField] private AudioClip visibleAudio;
	[SerializeField] private AudioClip invisibleAudio;
	private Vector3 cameraPosition;

	private void Start() {
		cameraPosition = Camera.main!.transform.position;
	}

	public override IEnumerator SetVisibleAnimation(bool visible) {
		AudioSource.PlayClipAtPoint(visible ? visibleAudio : invisibleAudio, cameraPosition);
		yield break;
	}
}
}
