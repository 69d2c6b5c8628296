/*
 * Scrolls a ScrollRect's content upward each frame while Scrolling is set, at a fixed speed or one
 * derived from a target duration, and reports when the end is reached. ResetScroll returns the
 * content to the top, and SetDuration reads the laid-out heights to find the distance to scroll.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TitleMenu.MainMenu.Credit
{
    public class AutoScroll : MonoBehaviour
    {
        [SerializeField] private ScrollRect scrollRect;
        [SerializeField] private float speed;
        [SerializeField] private bool useCustomSpeed;
        public bool Scrolling;

        private float _scrolled;
        private float _totalDistance;

        /// <summary>
        /// With useCustomSpeed the end is the normalized position reaching 0; otherwise it is
        /// distance moved, which needs SetDuration to have found content taller than the viewport.
        /// </summary>
        public bool IsEnded => useCustomSpeed
            ? scrollRect.verticalNormalizedPosition <= 0
            : _totalDistance > 0 && _scrolled >= _totalDistance;

        private void OnEnable()
        {
            scrollRect.verticalNormalizedPosition = 1;
        }

        public void ResetScroll()
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(scrollRect.content);
            scrollRect.content.localPosition = Vector3.zero;
            scrollRect.verticalNormalizedPosition = 1f;
            scrollRect.StopMovement();
            _scrolled = 0;
        }

        public void SetDuration(float durationSeconds)
        {
            // Example: content 3000 tall, viewport 1000 and 20 seconds give 2000 units at 100 per
            // second; content no taller than the viewport keeps the serialized speed.
            _totalDistance = scrollRect.content.rect.height - scrollRect.viewport.rect.height;
            if (_totalDistance > 0 && durationSeconds > 0)
            {
                speed = _totalDistance / durationSeconds;
            }

            _scrolled = 0;
        }

        private void Update()
        {
            if (!Scrolling)
            {
                return;
            }

            float delta = speed * Time.deltaTime;
            _scrolled += delta;

            Vector3 localPosition = scrollRect.content.localPosition;
            localPosition.y += delta;
            scrollRect.content.localPosition = localPosition;
        }
    }
}
