/*
 * Drives a StumbleBoss's facing angle together with its position on an ellipse around the watch.
 * Normally SetTargetArea sets a target, and Update turns _currentWatchAngle toward it at
 * _rotationSpeed degrees per second while easing both the shown angle and the position between the
 * previous and new targets. While ClientSetWatchDir's tween runs, WatchCancellationTokenSource is
 * set and SetDir writes the angle and position directly. Each frame the shown angle snaps to the
 * nearest of _animationAngles, and UpdateWatchAnimation applies facing when that changes.
 */
#nullable enable
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Prototype.Boss.StumbleBoss;
using UnityEngine;

public class StumbleBossWatch : BossWatch
{
    [SerializeField]
    private float _rotationSpeed = 5f;
    [SerializeField]
    private List<int> _animationAngles = new List<int>() { 45, 135, 225, 315 };

    [SerializeField]
    private AnimationCurve _rotationEaseCurve = AnimationCurve.Linear(0, 0, 1, 1);

    [SerializeField]
    private float _movementDistance = 1f;

    [SerializeField]
    private float _floorAngle = 45f;
    /// <summary>
    /// E.g. the default of 45 degrees gives about 0.707, the vertical squash used for movement
    /// vectors and the gizmo.
    /// </summary>
    public float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));

    private float _currentWatchAngle = 0;
    private float _targetWatchAngle = 0;
    private float _prevTargetWatchAngle = 0;

    private int _animationAngle = 0;
    private int _previousAnimationAngle = -1;
    private Prototype.Boss.StumbleBoss.StumbleBoss? _stumbleBoss;
    /// <summary>
    /// Cast from BossBase and cached; the cast is retried while the result stays null.
    /// </summary>
    private Prototype.Boss.StumbleBoss.StumbleBoss? StumbleBoss
    {
        get
        {
            if (_stumbleBoss == null)
            {
                _stumbleBoss = BossBase as Prototype.Boss.StumbleBoss.StumbleBoss;
            }
            return _stumbleBoss;
        }
    }
    private Vector2 _targetVector = Vector2.zero;
    private Vector2 _prevTargetVector = Vector2.zero;
    private Vector2 _currentVector = Vector2.zero;

    public bool IsRotating => Mathf.Abs(Mathf.DeltaAngle(_currentWatchAngle, _targetWatchAngle)) > 0.1f;

    private static readonly int LookAngleHash = Animator.StringToHash("LookAngle");

    public override bool IsWatchingLeft
    {
        get => isWatchingLeft;
        set
        {
            if (isWatchingLeft == value)
                return;
            isWatchingLeft = value;
            ScaleController.IsFlipped = isWatchingLeft ^ isInvert;
        }
    }

    protected override void Flip()
    {
    }

    public void SetStumbleWatchSpeed(float speed)
    {
        _rotationSpeed = speed;
    }

    public void SetTargetArea(float angle)
    {
        // When idle, the new move starts from the last target. Mid-turn, it starts from the
        // current angle and position so the motion does not jump back.
        if (!IsRotating)
        {
            _prevTargetWatchAngle = _targetWatchAngle;
            _prevTargetVector = GetAngleMovementVector((int)_prevTargetWatchAngle, YRatio) * _movementDistance;
        }
        else
        {
            _prevTargetWatchAngle = _currentWatchAngle;
            _prevTargetVector = _currentVector;
        }

        _targetWatchAngle = angle;
        _targetVector = GetAngleMovementVector((int)_targetWatchAngle, YRatio) * _movementDistance;
    }

    public void SetVectorPosition(Vector2 position)
    {
        _currentVector = position;
        _targetVector = position;
        _prevTargetVector = position;
        StumbleBoss?.SetPosition(position, false);
    }

    private void Update()
    {
        _currentWatchAngle = Mathf.MoveTowardsAngle(_currentWatchAngle, _targetWatchAngle, _rotationSpeed * Time.deltaTime);

        var currentAngle = 0f;

        if (WatchCancellationTokenSource is null)
        {
            var angle = Mathf.DeltaAngle(_prevTargetWatchAngle, _targetWatchAngle);
            var current = Mathf.DeltaAngle(_prevTargetWatchAngle, _currentWatchAngle);
            // ratio is the fraction of the turn done; e.g. prev 0, target 90 and current 45 give
            // 0.5, and the linear default curve keeps it at 0.5, so the shown angle is 45 and the
            // boss sits halfway between the two vectors. A zero-length turn counts as finished.
            var ratio = angle != 0f ? current / angle : 1f;
            ratio = Mathf.Clamp01(ratio);
            var eased = _rotationEaseCurve.Evaluate(ratio);
            currentAngle = Mathf.LerpAngle(_prevTargetWatchAngle, _targetWatchAngle, eased);

            var currentPos = _prevTargetVector;
            var targetPos = _targetVector;
            var lerpedPos = Vector2.Lerp(currentPos, targetPos, eased);
            _currentVector = lerpedPos;
            StumbleBoss?.SetPosition(lerpedPos, false);
        }
        else
        {
            currentAngle = _currentWatchAngle;
            StumbleBoss?.SetPosition(_currentVector, false);
        }

        // _animationAngles needs at least one entry. With strict less-than, ties keep the earlier
        // entry; by default 100 degrees maps to 135.
        var closestAngle = _animationAngles[0];
        var minDistance = Mathf.Abs(Mathf.DeltaAngle(currentAngle, closestAngle));
        foreach (var angle in _animationAngles)
        {
            var distance = Mathf.Abs(Mathf.DeltaAngle(currentAngle, angle));
            if (distance < minDistance)
            {
                minDistance = distance;
                closestAngle = angle;
            }
        }
        _animationAngle = closestAngle;
        UpdateWatchAnimation();
    }

    public static Vector2 GetAngleMovementVector(int angle, float yRatio)
    {
        // Angle 0 points down and 90 points left. The vector is squashed, normalized, then
        // squashed again, so it always lies on an ellipse with x radius 1 and y radius yRatio;
        // e.g. 0 with yRatio 0.707 gives (0, -0.707).
        var radians = -(angle + 90) * Mathf.Deg2Rad;
        var pos = new Vector2(Mathf.Cos(radians), Mathf.Sin(radians) * yRatio).normalized;
        pos.y *= yRatio;
        return pos;
    }

    public static float GetMovementVectorAngle(Vector2 vector2)
    {
        // Inverts the angle mapping: (0,-1) gives 0, and (-1,0) gives -270, which is 90 modulo
        // 360.
        return -(Mathf.Atan2(vector2.y, vector2.x) * Mathf.Rad2Deg) - 90;
    }

    private void OnDrawGizmos()
    {
        GizmosExtensions.DrawWireArc2(transform.position, new Vector3(-1, 0, 0), 360, _movementDistance, 16, YRatio);
    }


    private void UpdateWatchAnimation()
    {
        if (_previousAnimationAngle != _animationAngle)
        {
            _previousAnimationAngle = _animationAngle;
            if (0 <= _animationAngle && _animationAngle < 180)
                IsWatchingLeft = true;
            else
                IsWatchingLeft = false;
            var angle = _animationAngle;
            // Angles from 180 upward face right and are mirrored, so 225 sends 135 and 315 sends
            // 45.
            if (!IsWatchingLeft)
            {
                angle = 360 - _animationAngle;
            }
            StumbleBoss?.BossAnimator.Animator.SetFloat(LookAngleHash, angle);
        }
    }

    public override void ClientSetWatchDir(Vector2 dir, float time, int ease)
    {
        WatchCancellationTokenSource?.Cancel();
        WatchCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        var angle = GetMovementVectorAngle(dir);
        var angleDistance = Mathf.DeltaAngle(_currentWatchAngle, angle);
        // Beyond the shortest turn, each unit of dir magnitude above 1 adds a full turn in the
        // same direction; e.g. turning from 0 toward 90 with magnitude 2 gives 450.
        targetRotate = _currentWatchAngle + angleDistance + 360f * (dir.magnitude - 1) * (angleDistance > 0 ? 1f : -1f);

        _prevTargetVector = _currentVector;
        _targetVector = GetAngleMovementVector((int)_targetWatchAngle, YRatio) * _movementDistance;

        _prevTargetWatchAngle = _currentWatchAngle;
        progress = 0;

        // A zero time applies the end state at once and clears the token source so Update returns
        // to eased mode.
        if (time == 0f)
        {
            SetDir(1);
            WatchCancellationTokenSource = null;
            return;
        }
        DOTween.To(() => progress, x => progress = x, 1f, time)
            .SetEase((Ease)ease)
            .OnUpdate(() =>
            {
                SetDir(progress);
            })
            .OnComplete(() =>
            {
                WatchCancellationTokenSource?.Cancel();
                WatchCancellationTokenSource = null;
                _prevTargetWatchAngle = _currentWatchAngle;
            }).WithCancellation(WatchCancellationTokenSource.Token);


    }

    protected override void SetDir(float time)
    {
        // The C# remainder keeps the sign, so 450 becomes 90 but -450 becomes -90.
        _currentWatchAngle = Mathf.Lerp(_prevTargetWatchAngle, targetRotate, time) % 360f;
        _currentVector = Vector2.Lerp(_prevTargetVector, _targetVector, time);
    }

    public override void ResetWatch()
    {
        WatchCancellationTokenSource?.Cancel();
        WatchCancellationTokenSource = null;
        _currentWatchAngle = 0;
        _targetWatchAngle = 0;
        _previousAnimationAngle = -1;
        isWatchingLeft = true;
        ScaleController.IsFlipped = isWatchingLeft ^ isInvert;
        Update();
        UpdateWatchAnimation();
    }

    public override bool Weaved()
    {
        return true;
    }
}
