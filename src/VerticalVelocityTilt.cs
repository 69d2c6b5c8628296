/*
 * Spins the first two children of a bullet sprite parent and a shadow parent around z at
 * _spinSpeed degrees per second. All four share one angle, so the sprite and the shadow stay
 * aligned. Parents left empty in the inspector fall back to those of the GravityBullet on the same
 * object.
 */
using UnityEngine;

public class VerticalVelocityTilt : MonoBehaviour
{
    [SerializeField] private float _spinSpeed = 360f; // Degrees per second

    [SerializeField] private Transform _bulletParent;
    [SerializeField] private Transform _shadowParent;

    private Transform[] _bulletChildren = new Transform[2];
    private Transform[] _shadowChildren = new Transform[2];

    private GravityBullet _gravityBullet;

    private bool _initialized;

    private float _currentAngle;

    private void Awake()
    {
        if (_gravityBullet == null)
        {
            _gravityBullet = GetComponent<GravityBullet>();
        }

        // Without a GravityBullet, the component stays uninitialized and Update does nothing, even
        // when both parents are assigned.
        if (_gravityBullet != null)
        {
            if (_bulletParent == null)
            {
                _bulletParent = _gravityBullet.BulletSpriteRenderer;
            }

            if (_shadowParent == null)
            {
                _shadowParent = _gravityBullet.ShadowSpriteRenderer;
            }

            CacheChildren();
            _initialized = true;
        }
    }

    private void CacheChildren()
    {
        if (_bulletParent != null)
        {
            for (int i = 0; i < 2; i++)
            {
                // Children are cached only once here. A parent with fewer than two children leaves
                // the missing slots null, and Update skips those slots.
                _bulletChildren[i] = _bulletParent.childCount > i ? _bulletParent.GetChild(i) : null;
            }
        }

        if (_shadowParent != null)
        {
            for (int i = 0; i < 2; i++)
            {
                _shadowChildren[i] = _shadowParent.childCount > i ? _shadowParent.GetChild(i) : null;
            }
        }
    }

    private void Update()
    {
        if (!_initialized)
        {
            return;
        }

        _currentAngle += _spinSpeed * Time.deltaTime;

        // Example: at 360 degrees per second and a 0.02 s frame, each frame adds 7.2 degrees, and
        // the angle drops back by 360 once it reaches 360.
        if (_currentAngle >= 360f)
        {
            _currentAngle -= 360f;
        }

        for (int i = 0; i < 2; i++)
        {
            if (_bulletChildren[i] != null)
            {
                _bulletChildren[i].localRotation = Quaternion.Euler(0f, 0f, _currentAngle);
            }

            if (_shadowChildren[i] != null)
            {
                _shadowChildren[i].localRotation = Quaternion.Euler(0f, 0f, _currentAngle);
            }
        }
    }
}
