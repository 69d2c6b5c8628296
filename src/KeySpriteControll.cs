/*
 * Drives the Animator's "Angle" float from a simple swinging simulation. Each frame it takes the
 * first active transform in the list and turns that transform's movement since the last frame into
 * angular velocity. It then adds gravity, bounces or limits the speed, and writes the angle, which
 * stays between -90 and 90.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class KeySpriteControll : MonoBehaviour
{
    private static readonly int AngleHash = Animator.StringToHash("Angle");

    private Animator _animator;

    private Animator Animator => _animator ??= GetComponent<Animator>();

    [SerializeField] private MrFistWatch _mrFistWatch;
    [SerializeField] private List<Transform> _keyDirectionTransformList = new List<Transform>();
    [SerializeField] private float _gravityMultiplier = 0.5f;
    [SerializeField] private float _velocityMultiplier = 1.8f;
    private float _currentAngleVelocity;
    private float _currentAngle = -90f;

    private const float MaxForce = 800f;
    private const float MinAngle = -90f;
    private const float MaxAngle = 90f;

    [SerializeField] private float _gravity = -9.81f;

    [Serializable]
    private struct KeyPosInfo
    {
        public Vector2 KeyPos;
        public Transform KeyDirectionTransform;
    }

    private KeyPosInfo _beforeKeyPosInfo;

    void Awake()
    {
        _animator = GetComponent<Animator>();
    }

    void Update()
    {
        Transform currentDirectionObj = GetCurrentDirectionTransform();
        if (currentDirectionObj == null)
        {
            return;
        }

        KeyPosInfo keyPos = new KeyPosInfo
        {
            KeyPos = currentDirectionObj.position, KeyDirectionTransform = currentDirectionObj
        };
        float calcVelocity = 0.0f;
        // Movement only counts when the same transform was active last frame, so switching
        // transforms gives no spurious jump.
        if (_beforeKeyPosInfo.KeyDirectionTransform != null && _beforeKeyPosInfo.KeyDirectionTransform == currentDirectionObj)
        {
            Vector2 diff = keyPos.KeyPos - _beforeKeyPosInfo.KeyPos;
            // Mirrors horizontal motion when IsWatchingLeft is false.
            diff.x *= _mrFistWatch.IsWatchingLeft ? 1 : -1;
            // Rotates the offset by the transform's rotation and uses the negated local-vertical
            // part.
            calcVelocity = -(currentDirectionObj.rotation * diff).y;
        }

        _beforeKeyPosInfo = keyPos;

        // Only the gravity term is scaled by deltaTime.
        _currentAngleVelocity += calcVelocity * _velocityMultiplier + _gravity * _gravityMultiplier * Time.deltaTime;

        // At the bottom, velocity flips upward at half strength and stops below 5, e.g. -8 becomes
        // 4, while -6 becomes 3 and then 0.
        if (_currentAngle <= MinAngle)
        {
            _currentAngleVelocity = Mathf.Abs(_currentAngleVelocity) * 0.5f;
            if (Mathf.Abs(_currentAngleVelocity) < 5.0f)
            {
                _currentAngleVelocity = 0.0f;
            }
        }
        else if (_currentAngle >= MaxAngle)
        {
            _currentAngleVelocity = -Mathf.Abs(_currentAngleVelocity) * 0.5f;
        }
        else
        {
            // Per-frame cap, e.g. 800 × 0.02 = 16.
            float maxForce = MaxForce * Time.deltaTime;
            _currentAngleVelocity = Mathf.Clamp(_currentAngleVelocity, -maxForce, maxForce);
        }

        _currentAngle += _currentAngleVelocity;
        _currentAngle = Mathf.Clamp(_currentAngle, MinAngle, MaxAngle);
        Animator.SetFloat(AngleHash, _currentAngle);
    }

    private Transform GetCurrentDirectionTransform()
    {
        if (_keyDirectionTransformList.Count == 0)
        {
            return null;
        }

        // Returns null when no listed object is active.
        return _keyDirectionTransformList.Find(x => x.gameObject.activeSelf);
    }
}
