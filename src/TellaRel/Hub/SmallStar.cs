/*
 * Gives a UI star image a random size, rotation and opacity once at start, then makes it twinkle
 * for as long as it exists. A self-rescheduling timer picks a new target opacity and fade speed
 * every one to four seconds, and Update moves the image's alpha toward that target each frame.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TellaRel.Hub
{
    public class SmallStar : MonoBehaviour
    {
        [SerializeField]
        private RectTransform rectTransform;

        [SerializeField]
        private Image image;

        [SerializeField]
        private float initialAlpha;

        private float incrementSpeed = 0.1f;

        private Vector3 initialScale;

        private float targetAlpha;

        private void Start()
        {
            InitialRandomization();
        }

        private void InitialRandomization()
        {
            initialScale = transform.localScale;

            // The chosen axis is replaced, not scaled: from a scale of (1,1,1), picking x = 1.2
            // and then a factor of 1.5 below gives (1.8, 1.5, 1.5).
            if(Random.value > 0.5f)
            {
                initialScale.x = Random.Range(0.75f, 1.25f);
            }
            else
            {
                initialScale.y = Random.Range(0.75f, 1.25f);
            }

            initialScale *= Random.Range(0.5f, 2f);

            transform.localScale = initialScale;

            // The integer overload of Random.Range is used, so the angle is a whole number from 0
            // to 359 degrees.
            transform.localEulerAngles = new Vector3(0, 0, Random.Range(0, 360));

            initialAlpha = Random.Range(0.5f, 0.75f);

            image.color = new Color(1, 1, 1, initialAlpha);

            RandomizeTwinkling();
        }

        private void RandomizeTwinkling()
        {
            float target = Random.value;

            // About 35% of picks go fully lit, about 35% go fully dark, and the rest go to a
            // partial opacity.
            if(target > 0.65f)
            {
                targetAlpha = 1;
            }
            else if(target < 0.35f)
            {
                targetAlpha = 0;
            }
            else
            {
                targetAlpha = Random.Range(0.25f, 0.75f);
            }

            incrementSpeed = Random.Range(0.1f, 0.3f);

            // Invoke finds the method by its name string, so renaming RandomizeTwinkling stops the
            // twinkling. The integer Range overload waits 1 to 4 seconds.
            Invoke("RandomizeTwinkling", Random.Range(1, 5));
        }

        private void Update()
        {
            var diff = targetAlpha - image.color.a;
            // The step is capped at the remaining distance, so alpha stops at the target instead
            // of overshooting. At speed 0.2 and 0.02 s per frame, alpha moves 0.004 per frame.
            var inc = Mathf.Min(incrementSpeed * Time.deltaTime, Mathf.Abs(diff));
            image.color = new Color(1, 1, 1, image.color.a + inc * Mathf.Sign(diff));
        }
    }
}
