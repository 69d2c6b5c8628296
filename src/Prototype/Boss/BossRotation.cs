/*
 * Keeps a boss's facing angle in a serialized reactive property and, on each change, mirrors the
 * object horizontally and switches on the sprite group whose configured angle is nearest. Because
 * of ExecuteAlways this runs in the editor as well as in play mode. OnEnable subscribes
 * UpdateRotation to the property and OnDisable disposes that subscription, so the SetAngle
 * overloads and inspector edits drive all visual updates. The first update switches every group
 * off once, and after that only the previous and the new group are toggled.
 */
using System;
using R3;
using UnityEngine;

namespace Prototype.Boss
{
    [ExecuteAlways]
    public class BossRotation : MonoBehaviour
    {
        [SerializeField]
        SerializableReactiveProperty<float> angle = new(0f);

        [SerializeField]
        private AngleSprite[] angleSprites = Array.Empty<AngleSprite>();

        [SerializeField]
        private bool isFlipped;

        /// <summary>
        /// The group shown now, compared by reference so an unchanged pick causes no toggling; it
        /// is null until the first update or while the array is empty.
        /// </summary>
        private AngleSprite _currentActiveSprite;
        /// <summary>
        /// Never reset in OnDisable, so re-enabling does not switch every group off a second time.
        /// </summary>
        bool _isInitialized;
        IDisposable _angleSubscription;

        void OnEnable()
        {
            // DistinctUntilChanged drops repeated equal angles, so setting the same value twice
            // does no work.
            _angleSubscription = angle.DistinctUntilChanged().Subscribe(UpdateRotation);
        }

        void OnDisable()
        {
            // Disposing and clearing here stops a later OnEnable from stacking a second
            // subscription on the same property.
            _angleSubscription?.Dispose();
            _angleSubscription = null;
        }

        private void UpdateRotation(float value)
        {
            // Several groups may be active in the scene at the start, so all are cleared before
            // the first pick.
            if (!_isInitialized)
            {
                DeactivateAllSprites();
                _isInitialized = true;
            }

            UpdateFlipScale();
            UpdateActiveSprite();
        }

        public void SetAngle(float newAngle)
        {
            angle.Value = newAngle;
        }

        public void SetAngle(Vector2 direction)
        {
            // A zero vector has no direction, so the previous angle is kept rather than snapping
            // to 0 degrees.
            if (direction == Vector2.zero) return;

            // Direction (0, 1) gives 90 and (-1, 0) gives 180 degrees.
            angle.Value = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
        }

        private void UpdateFlipScale()
        {
            // This wraps the angle into [-180, 180). For example, 200 becomes Repeat(380, 360) -
            // 180 = -160, which is over 90 in size and flips. 270 becomes -90, which is not over
            // 90 and does not flip.
            var normalized = Mathf.Repeat(angle.CurrentValue + 180f, 360f) - 180f;
            var shouldFlip = Mathf.Abs(normalized) > 90f;
            // isFlipped inverts the base facing, so x scale is -1 when exactly one of the two
            // conditions holds.
            var flipMian = isFlipped ? -1 : 1;
            var flipSub = (shouldFlip ? -1 : 1) * flipMian;

            // Y and Z scale are forced to 1, which overwrites any other scale on this transform.
            transform.localScale = new Vector3(flipSub, 1, 1);
        }

        private void UpdateActiveSprite()
        {
            var closest = FindClosestAngleSprite();
            // This also returns early when both values are null, which happens with an empty
            // sprite array.
            if (closest == _currentActiveSprite)
            {
                return;
            }
            
            DeactivateCurrentSprite();
            ActivateSprite(closest);
            _currentActiveSprite = closest;
        }

        private AngleSprite FindClosestAngleSprite()
        {
            if (angleSprites.Length == 0) return null;

            var closest = angleSprites[0];
            // DeltaAngle takes the shortest wrapped difference, so 350 and 10 are 20 apart. The
            // strict < below keeps the earlier entry on ties.
            var minDelta = Mathf.Abs(Mathf.DeltaAngle(angle.CurrentValue, closest.angle));

            for (var i = 1; i < angleSprites.Length; i++)
            {
                var current = angleSprites[i];
                var delta = Mathf.Abs(Mathf.DeltaAngle(angle.CurrentValue, current.angle));
                if (delta < minDelta)
                {
                    closest = current;
                    minDelta = delta;
                }
            }

            return closest;
        }

        private void DeactivateAllSprites()
        {
            foreach (var sprite in angleSprites)
            {
                SetSpriteActive(sprite, false);
            }
        }

        private void DeactivateCurrentSprite()
        {
            if (_currentActiveSprite == null) return;
            SetSpriteActive(_currentActiveSprite, false);
        }

        private static void ActivateSprite(AngleSprite sprite)
        {
            SetSpriteActive(sprite, true);
        }

        private static void SetSpriteActive(AngleSprite sprite, bool isActive)
        {
            if (sprite.targets.Length == 0) return;

            foreach (var target in sprite.targets)
            {
                if (target == null) continue;
                // Objects already in the wanted state are skipped, so SetActive is not called on
                // them again.
                if (target.activeSelf == isActive) continue;

                target.SetActive(isActive);
            }
        }

        void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.yellow;
            var origin = transform.position;
            // Rotating the right vector about Z gives a unit-length line pointing along the
            // current angle.
            var direction = Quaternion.Euler(0f, 0f, angle.CurrentValue) * Vector3.right;
            Gizmos.DrawLine(origin, origin + direction);
            Gizmos.DrawWireSphere(origin + direction, 0.1f);
        }
    }
}
