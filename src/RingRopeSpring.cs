/*
 * Animates a rope with a LineRenderer. After Go, the rope's end travels from the start position to
 * a target in a third of Duration. Meanwhile a Spring adds a decaying sideways wave, shaped by
 * curves along the rope. DrawRope recomputes each point in world space every frame and writes it
 * in local space. OnReachedTarget fires once per Go; Stop clears the line and StopStayPositions
 * freezes it.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

[RequireComponent(typeof(LineRenderer))]
public class RingRopeSpring : MonoBehaviour
{
    public Spring Spring;
    private void Awake()
    {
        if (_lineRenderer == null)
        {
            _lineRenderer = GetComponent<LineRenderer>();
        }
            
        // The spring rests at 0, so the wave settles back to a straight line.
        Spring = new Spring();
        Spring.SetTarget(0);
        
        if (_autoStart)
        {
            Go();
        }
    }

    private void Update()
    {
        DrawRope();
    }

    /// <summary>
    /// With auto-start, Go runs from both Awake and OnEnable; it resets all state, so each
    /// re-enable restarts the throw.
    /// </summary>
    private void OnEnable()
    {
        if (_autoStart)
        {
            Go();
        }
    }


    private Vector2 _currentRopePosition;

    //Graph Fields
    public int Quality = 3;
    public float Randomness = 70f;
    public Transform TargetTransform => _targetTransform;
    [SerializeField] private LineRenderer _lineRenderer;
    [SerializeField] private bool _autoStart = true;
    [SerializeField] private bool _reverse;
    [SerializeField] private Transform _targetTransform;

    //Animation Fields
    public float Damper;
    public float Strength;
    public float Velocity;
    public float WaveCount;
    public float WaveHeight;

    private float _randomness;
    private float _startTime;
    public float Duration = 0.6f;
    public AnimationCurve AffectCurve;
    public AnimationCurve GimoddiCurve;

    private bool _activated;
    private Vector2 _startRopePosition;
    
    public void SetTarget(Transform target)
    {
        _targetTransform = target;
    }

    public void Go()
    {
        _activated = true;
        _reachedTarget = false;
        // A per-throw offset added to Strength, so repeated throws wobble differently.
        _randomness = UnityEngine.Random.Range(-Randomness, Randomness);
        _currentRopePosition = transform.position;
        _startRopePosition = transform.position;
        Spring.Reset();
        // A count of 0 tells DrawRope to start fresh.
        if (_lineRenderer.positionCount > 0)
        {
            _lineRenderer.positionCount = 0;
        }
        _startTime = Time.time;
    }

    public void Stop()
    {
        _activated = false;
        if (_lineRenderer.positionCount > 0)
        {
            _lineRenderer.positionCount = 0;
        }
    }

    public void StopStayPositions()
    {
        _activated = false;
    }

    public event Action OnReachedTarget;
    private bool _reachedTarget;
    private void DrawRope()
    {
        if (_activated == false)
        {
            return;
        }

        if (_targetTransform == null)
        {
            return;
        }


        float timeNormalized = Mathf.Clamp01((Time.time - _startTime) / Duration);

        // First frame after Go: the initial velocity kicks the spring away from 0, and Quality + 1
        // points are allocated.
        if (_lineRenderer.positionCount == 0)
        {
            Spring.SetVelocity(Velocity);
            _lineRenderer.positionCount = Quality + 1;
        }

        Spring.SetDamper(Damper);
        Spring.SetStrength(Strength + _randomness);
        Spring.Update(Time.deltaTime);
        
        Vector2 targetPosition = _targetTransform.position;
        Vector2 currentPosition = transform.position;

        Vector2 direction = (targetPosition - currentPosition).normalized;

        Vector2 normalDired = new Vector2(-direction.y, direction.x);

        // 선 위치 보간 시간 계산
        float lineTimeNormalized = Mathf.Clamp01(timeNormalized * 3f);
        // Example: with Duration 0.6 the end reaches the target after 0.2 s, while timeNormalized
        // keeps rising until 0.6 s.
        _currentRopePosition = Vector2.Lerp(_startRopePosition, targetPosition, lineTimeNormalized);

        if (!_reachedTarget && lineTimeNormalized >= 1f)
        {
            _reachedTarget = true;
            OnReachedTarget?.Invoke();
        }
        
        // Quality is the segment count: with 3, points sit at delta 0, 1/3, 2/3 and 1. Each point
        // is shifted sideways by WaveHeight * sin(delta * PI * WaveCount) * spring value *
        // AffectCurve(delta), and up by GimoddiCurve(delta).
        for (int i = 0; i < Quality + 1; i++)
        {
            var delta = (float)i / Quality;
            var wpOffset = normalDired * WaveHeight * Mathf.Sin(delta * Mathf.PI * WaveCount) * Spring.Value * AffectCurve.Evaluate(delta);
            var lineOffset = Vector2.Lerp(transform.position, _currentRopePosition, delta) + wpOffset + Vector2.up * GimoddiCurve.Evaluate(delta);
            var localPos = transform.InverseTransformPoint(new Vector3(lineOffset.x, lineOffset.y, transform.position.z));
            // With _reverse the points are written last to first, flipping which end of the line
            // the rope starts from.
            this._lineRenderer.SetPosition(_reverse ? Quality - i : i, localPos);
        }
    }
}
