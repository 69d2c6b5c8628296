/*
 * Holds a leg at a planted world point while the body moves, and steps the leg when the body
 * drifts too far. On legs with a _pairedLeg, Update compares the plant with the body position.
 * Past _moveDistance it starts WalkAsync and, after _pairedLegMoveDelay, calls the paired leg's
 * Walk. A step arcs from the plant toward the live body position, then resets the leg to its local
 * origin and re-plants it. OnSpawned must run first, because _canMove starts false.
 */
using Cysharp.Threading.Tasks;
using Mirror;
using System;
using System.Threading;
using UnityEngine;

/// <summary>
/// Procedural step for one leg. A leg with _pairedLeg set acts as the leader; the leg it references
/// acts as the follower and only moves when its leader calls Walk.
/// </summary>
public class StumbleLegAnimation : MonoBehaviour, IPoolable
{
    [SerializeField]
    private float _moveDistance = 0.03f;

    [SerializeField]
    private float _moveDuration = 0.05f;

    [SerializeField]
    private AnimationCurve _heightCurve = AnimationCurve.Linear(0, 0, 1, 1);

    [SerializeField]
    private float _stepHeight = 0.2f;

    [SerializeField]
    private Transform _legTransform;

    [SerializeField]
    private float _pairedLegMoveDelay = 0.1f;

    [SerializeField]
    private StumbleLegAnimation? _pairedLeg = null;

    private bool _xIsMinus = false;
    private Vector3 _stepPosition;
    private bool _isMoving;

    private CancellationTokenSource _cancellationTokenSource;
    private bool _canMove = false;
    public bool CanMove
    {
        get => _canMove;
        set
        {
            if (_canMove == value)
                return;
            _canMove = value;
            // Toggling in either direction cancels a step in progress and snaps the leg home.
            if (_isMoving)
            {
                CancelWalk();
            }
        }
    }

    public void OnDespawned()
    {
    }

    public void OnSpawned()
    {
        _canMove = true;
        _stepPosition = transform.position;
        _xIsMinus = transform.lossyScale.x < 0;
    }
    private void Update()
    {
        if (_pairedLeg == null)
            return;

        if (_isMoving || !_canMove)
            return;
        // A sign change in the world x scale means the body was mirrored, so the old plant is
        // dropped rather than stepped to.
        if (_xIsMinus != transform.lossyScale.x < 0)
        {
            _xIsMinus = transform.lossyScale.x < 0;
            _legTransform.localPosition = Vector3.zero;
            _stepPosition = transform.position;
        }

        _legTransform.position = _stepPosition;

        // Only x and y count; e.g. with the default 0.03, a drift of 0.04 triggers a step.
        if (Vector2.Distance(_stepPosition, transform.position) > _moveDistance)
        {
            WalkAsync().Forget();
            WalkPairedLegAfterDelayAsync().Forget();
        }
    }

    public void Walk()
    {
        WalkAsync().Forget();
    }

    private async UniTask WalkPairedLegAfterDelayAsync()
    {
        await UniTask.Delay(TimeSpan.FromSeconds(_pairedLegMoveDelay), delayTiming: PlayerLoopTiming.Update);
        _pairedLeg?.Walk();
    }

    private async UniTask WalkAsync()
    {
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource = new CancellationTokenSource();
        _isMoving = true;
        var startTime = Time.time;
        var startPosition = _stepPosition;

        _xIsMinus = transform.lossyScale.x < 0;
        while (!_cancellationTokenSource.Token.IsCancellationRequested && _moveDuration > Time.time - startTime)
        {
            // t runs from 0 to 1 over _moveDuration; e.g. 0.025 seconds into the default 0.05, t
            // is 0.5 and the linear default curve lifts the leg by 0.1.
            var t = (Time.time - startTime) / _moveDuration;
            var y = _heightCurve.Evaluate(t) * _stepHeight;
            if (_xIsMinus != transform.lossyScale.x < 0)
            {
                _xIsMinus = transform.lossyScale.x < 0;
                break;
            }
            // The end point is read every frame, so the step follows a body that keeps moving.
            _legTransform.position = Vector3.Lerp(startPosition, transform.position, t) + Vector3.up * y;
            await UniTask.Yield(PlayerLoopTiming.Update, _cancellationTokenSource.Token);
        }
        _legTransform.localPosition = Vector3.zero;
        _stepPosition = transform.position;
        _isMoving = false;
    }
    private void CancelWalk()
    {
        // Does its own reset because a cancelled await can end WalkAsync before it reaches its
        // closing lines.
        _cancellationTokenSource?.Cancel();
        _isMoving = false;
        _legTransform.localPosition = Vector3.zero;
        _stepPosition = transform.position;
    }
}
