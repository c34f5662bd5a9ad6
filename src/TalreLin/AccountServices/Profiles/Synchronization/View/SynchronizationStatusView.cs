/*
 * Shows an icon for a synchronization state and raises onTouch when clicked. The sprite is looked
 * up in the serialized state-to-icon list on Start and whenever State is set to a different value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using valrovia.ViewSystem;
using SynchronizationState = Ralvania.Synchronization.SynchronizationState;

namespace TalreLin.AccountServices.Profiles.Synchronization.View {
public class SynchronizationStatusView : valrovia.ViewSystem.View, ISynchronizationStatusView, IPointerClickHandler {
    [Serializable]
    private class SynchronizationStateIcon {
        public SynchronizationState state;
        public Sprite icon;
    }

    /// <summary>
    /// Every state that may be displayed needs an entry here, because First throws when no entry
    /// matches.
    /// </summary>
    [SerializeField] private List<SynchronizationStateIcon> stateIcons;
    [SerializeField] private Image image;
    [SerializeField] private SynchronizationState state = SynchronizationState.Synchronized;

    public event System.Action onTouch;

    private void Start() {
        base.Start();
        Refresh();
    }

    private void Refresh() {
        Refresh(state);
    }

    private void Refresh(SynchronizationState synchronizationState) {
        image.sprite = stateIcons.First(s => s.state == synchronizationState).icon;
    }

    /// <summary>
    /// Declared with new, so it hides any State member of the base view rather than overriding it.
    /// </summary>
    public new SynchronizationState State {
        get => state;
        set {
            // Setting the current value again does nothing, so the sprite is only reassigned on a
            // real change.
            if (state == value) return;
            state = value;
            Refresh(state);
        }
    }

    public void OnPointerClick(PointerEventData eventData) {
        onTouch?.Invoke();
    }
}
}
