/*
 * Holds inspector-set screen orientation options and copies them onto Unity's Screen settings when
 * Apply is called. The four autorotate flags only matter while Screen.orientation is AutoRotation,
 * which is the default here.
 */
using System;
using UnityEngine;
using VALROVIA.Persistence;

namespace TellaRel
{
    [Serializable]
    public class OrientationSettings
    {
        [SerializeField] bool autorotateToPortraitAllowed = false;
        [SerializeField] bool autorotateToPortraitUpsideDownAllowed = false;

        /// <summary>
        /// Apply does not read this flag; it is only exposed through its property.
        /// </summary>
        [SerializeField] bool forceOrientationOnIntroFlowComplete = true;
        [SerializeField] ScreenOrientation screenOrientation = ScreenOrientation.AutoRotation;
        [SerializeField] bool autorotateToLandscapeLeftAllowed = true;
        [SerializeField] bool autorotateToLandscapeRightAllowed = true;

        public bool ForceOrientationOnIntroFlowComplete => forceOrientationOnIntroFlowComplete;
        public ScreenOrientation ScreenOrientation => screenOrientation;
        public bool AutorotateToLandscapeLeftAllowed => autorotateToLandscapeLeftAllowed;
        public bool AutorotateToLandscapeRightAllowed => autorotateToLandscapeRightAllowed;
        public bool AutorotateToPortraitAllowed => autorotateToPortraitAllowed;
        public bool AutorotateToPortraitUpsideDownAllowed => autorotateToPortraitUpsideDownAllowed;

        /// <summary>
        /// The autorotate flags are set before the orientation, so they are already in place when
        /// AutoRotation takes effect.
        /// </summary>
        public void Apply()
        {
            Screen.autorotateToLandscapeLeft = autorotateToLandscapeLeftAllowed;
            Screen.autorotateToLandscapeRight = autorotateToLandscapeRightAllowed;
            Screen.autorotateToPortrait = autorotateToPortraitAllowed;
            Screen.autorotateToPortraitUpsideDown = autorotateToPortraitUpsideDownAllowed;
            Screen.orientation = screenOrientation;
        }
    }
}
