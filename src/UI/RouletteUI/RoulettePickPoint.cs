/*
 * Swings the pointer around its rest angle like a damped spring. It uses unscaled time, so it
 * keeps moving when the time scale is zero.
 */
using UnityEngine;

namespace UI.RouletteUI
{
    public class RoulettePickPoint : MonoBehaviour
    {
        [SerializeField] private float baseAngle;
        
        private float _angle;
        private float _angleVelocity;
        
        private void Awake()
        {
            _angle = baseAngle;
            _angleVelocity = 0f;
            transform.rotation = Quaternion.Euler(0, 0, _angle);
        }

        private void Update()
        {
            // The pull toward baseAngle is added once per frame. Damping is 0.9 per sixtieth of a
            // second, and speed is capped at 360 degrees per second.
            _angleVelocity += (baseAngle - _angle) * 4f;
            _angleVelocity *= Mathf.Pow(0.9f, Time.unscaledDeltaTime * 60f);
            _angleVelocity = Mathf.Clamp(_angleVelocity, -360f, 360f);
            _angle += _angleVelocity * Time.unscaledDeltaTime;

            // Snaps to rest once both the speed and the offset are below one.
            if (Mathf.Abs(_angleVelocity) < 1f && Mathf.Abs(_angle - baseAngle) < 1f)
            {
                _angle = baseAngle;
                _angleVelocity = 0f;
            }

            transform.rotation = Quaternion.Euler(0, 0, _angle);
        }

        public void AddVelocity(float velocity)
        {
            // Kicks weaken with distance from rest: 15 degrees off halves them, and at 30 degrees
            // or more they are ignored.
            if (Mathf.Abs(_angle - baseAngle) < 30f)
            {
                velocity *= Mathf.Clamp01(1 - Mathf.Abs((_angle - baseAngle) / 30f));
                _angleVelocity += velocity;
            }
        }
    }
}
