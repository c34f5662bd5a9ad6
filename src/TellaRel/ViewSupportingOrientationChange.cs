/*
 * Base view that sorts the screen into portrait or landscape by comparing height with width. It
 * calls ChangeOrientation when that result changes and each time the view is shown.
 */
using System.Collections;
using UnityEngine;
using valrovia.ViewSystem;

namespace TellaRel
{
    public abstract class ViewSupportingOrientationChange : View
    {
        /// <summary>
        /// Starting as LandscapeLeft means the first dimension change on a portrait screen triggers
        /// ChangeOrientation.
        /// </summary>
        protected ScreenOrientation orientation = ScreenOrientation.LandscapeLeft;

        protected virtual void ChangeOrientation()
        {
        }

        protected virtual void OnRectTransformDimensionsChange()
        {
            // Only two outcomes are possible: 1080x1920 gives Portrait, and a square screen counts
            // as landscape.
            var _orientation = Screen.height > Screen.width ? ScreenOrientation.Portrait : ScreenOrientation.LandscapeLeft;
            if(_orientation != orientation)
            {
                orientation = _orientation;
                ChangeOrientation();
            }
        }

        public override IEnumerator SetVisibleAnimation(bool visible)
        {
            if (visible)
            {
                // This runs on every show, even with no orientation change, so the layout is set
                // before the animation starts.
                ChangeOrientation();
            }

            return base.SetVisibleAnimation(visible);
        }
    }
}
