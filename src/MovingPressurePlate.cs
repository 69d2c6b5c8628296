/*
 * A pressure plate that moves along a line, a circle or a rectangle. SetInfo applies the
 * parameters on the server and sends them by RPC to clients. Each side then runs its own movement
 * loop from the same values instead of syncing position. SetInfoInternal cancels any running loop
 * and starts the one for the given type. That loop stores a fresh CancellationTokenSource in the
 * shared field, which MoveToAsync, WaitAsync, StopMovement, Kill, OnSuccess and OnDespawned all
 * use. While moving, it sets Walk on the listed animators and flips the sprite's x scale to face
 * the direction of travel.
 */
using Cysharp.Threading.Tasks;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using Mirror;

/// <summary>
/// 이동하는 발판.
/// </summary>
public class MovingPressurePlate : PressurePlate
{
    [SerializeField] private float _moveSpeed = 2f;
    [SerializeField] private float _waitDuration = 0.5f;
    /// <summary>
    /// Every animator here gets the Walk bool from SetWalkAnim.
    /// </summary>
    [SerializeField] private List<Animator> _playerAnimators = new ();
    [SerializeField] private Transform _itemSpriteTransform;
    
    private MovementType _movementType;
    private Vector3 _originPos;
    private Vector3 _targetParam;
    /// <summary>
    /// Used only by the circle path. _targetParam is the end offset for Linear and the width and
    /// height for Rectangle, with z always 0.
    /// </summary>
    private float _radius;
    private bool _isClockwise;
    private bool _isOneWay;
    /// <summary>
    /// For Circle, this is the fraction of a turn (0.25 gives 90°). For Rectangle, it is scaled to
    /// a corner index (0.6 gives corner 2).
    /// </summary>
    private float _startRatio;
    /// <summary>
    /// Scales the circle's y offset, turning the path into an ellipse.
    /// </summary>
    private float _yScale = 1f;

    private CancellationTokenSource _cancellationTokenSource;
    private static readonly int WalkHash = Animator.StringToHash("Walk");

    public void SetInfo(MovementType type, Vector3 originPos, Vector2 targetParam, float radius, float speed, float startRatio, bool isClockwise, bool isOneWay, float yScale)
    {
        // 서버에서 즉시 적용
        SetInfoInternal(type, originPos, targetParam, radius, speed, startRatio, isClockwise, isOneWay, yScale);
        
        // 클라이언트에 RPC로 전달
        RpcSetInfo(type, originPos, targetParam, radius, speed, startRatio, isClockwise, isOneWay, yScale);
    }
    
    [ClientRpc]
    private void RpcSetInfo(MovementType type, Vector3 originPos, Vector2 targetParam, float radius, float speed, float startRatio, bool isClockwise, bool isOneWay, float yScale)
    {
        if (isServer)
            return;
        
        SetInfoInternal(type, originPos, targetParam, radius, speed, startRatio, isClockwise, isOneWay, yScale);
    }
    
    private void SetInfoInternal(MovementType type, Vector3 originPos, Vector2 targetParam, float radius, float speed, float startRatio, bool isClockwise, bool isOneWay, float yScale)
    {
        _movementType = type;
        _originPos = originPos;
        _targetParam = targetParam;
        _radius = radius;
        _startRatio = startRatio;
        _isClockwise = isClockwise;
        _isOneWay = isOneWay;
        _yScale = yScale;

        // A speed of zero or less keeps the current _moveSpeed.
        if (speed > 0)
        {
            _moveSpeed = speed;
        }
        
        // The old loop is stopped before the new one. Each loop method replaces the field with a
        // new source before its first await, so it is set again as soon as the switch returns.
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();

        // Types other than these three start no movement.
        switch (_movementType)
        {
            case MovementType.Linear:
                MoveLinearLoopAsync().Forget();
                break;
            case MovementType.Circle:
                MoveCircleLoopAsync().Forget();
                break;
            case MovementType.Rectangle:
                MoveRectangleLoopAsync().Forget();
                break;
        }
    }

    private async UniTask MoveCircleLoopAsync()
    {
        _cancellationTokenSource = new CancellationTokenSource();

        // The plate is not placed at this angle until the first frame's step.
        float currentAngle = _startRatio * 360f;
        // Converts linear speed to degrees per second. Example: speed 2, radius 4 gives 0.5 rad/s,
        // about 28.6°/s. Counter-clockwise mode negates it.
        float angularSpeed = (_moveSpeed / _radius) * Mathf.Rad2Deg;

        if (!_isClockwise)
        {
            angularSpeed *= -1;
        }

        SetWalkAnim(true);

        float totalRotation = 0f;

        while (true)
        {
            if (_cancellationTokenSource.IsCancellationRequested)
            {
                break;
            }

            currentAngle += angularSpeed * Time.deltaTime;
            // Counts absolute degrees turned, so one-way mode stops after a full turn in either
            // direction.
            totalRotation += Mathf.Abs(angularSpeed * Time.deltaTime);

            float angleRad = currentAngle * Mathf.Deg2Rad;
            Vector3 offset = new Vector3(Mathf.Cos(angleRad) * _radius, Mathf.Sin(angleRad) * _radius * _yScale, 0f);
            transform.position = _originPos + offset;

            // The sign is the opposite of the horizontal velocity, so the sprite's x scale is -1
            // while moving right and 1 while moving left, matching MoveToAsync.
            float direction = -Mathf.Sin(angleRad) * (_isClockwise ? -1 : 1);
            _itemSpriteTransform.localScale = new Vector3(direction > 0 ? 1 : -1, 1, 1);

            if (_isOneWay && totalRotation >= 360f)
            {
                SetWalkAnim(false);
                break;
            }

            await UniTask.Yield(PlayerLoopTiming.Update, _cancellationTokenSource.Token);
        }
    }

    private async UniTask MoveLinearLoopAsync()
    {
        _cancellationTokenSource = new CancellationTokenSource();

        Vector3 start = _originPos;
        Vector3 end = _originPos + _targetParam;
        bool moveToEnd = true;

        while (true)
        {
            // Alternates between end and start, pausing _waitDuration between legs.
            Vector3 target = moveToEnd ? end : start;
            await MoveToAsync(target);

            // One-way mode stops at the end after the first leg, with no pause.
            if (_isOneWay && moveToEnd)
            {
                SetWalkAnim(false);
                break;
            }

            await WaitAsync();
            moveToEnd = !moveToEnd;
        }
    }

    private async UniTask MoveRectangleLoopAsync()
    {
        _cancellationTokenSource = new CancellationTokenSource();

        // The rectangle is centered on _originPos. Corner 0 is always top-left and corner 2 is
        // bottom-right; the direction flag swaps corners 1 and 3, which reverses the travel order.
        float halfWidth = _targetParam.x / 2f;
        float halfHeight = _targetParam.y / 2f;

        Vector3[] corners = new Vector3[4];
        if (_isClockwise)
        {
            corners[0] = _originPos + new Vector3(-halfWidth, halfHeight, 0f);
            corners[1] = _originPos + new Vector3(halfWidth, halfHeight, 0f);
            corners[2] = _originPos + new Vector3(halfWidth, -halfHeight, 0f);
            corners[3] = _originPos + new Vector3(-halfWidth, -halfHeight, 0f);
        }
        else
        {
            corners[0] = _originPos + new Vector3(-halfWidth, halfHeight, 0f);
            corners[3] = _originPos + new Vector3(halfWidth, halfHeight, 0f);
            corners[2] = _originPos + new Vector3(halfWidth, -halfHeight, 0f);
            corners[1] = _originPos + new Vector3(-halfWidth, -halfHeight, 0f);
        }

        // Example: 0.6 × 4 = 2.4 gives corner 2, and 1.0 wraps to corner 0.
        int idx = (int)(_startRatio * 4f) % 4;
        // The plate snaps to the start corner and then heads for the next one.
        transform.position = corners[idx];
        int targetIndex = (idx + 1) % 4;
        int cornersVisited = 0;
        while (true)
        {
            await MoveToAsync(corners[targetIndex]);
            cornersVisited++;
            
            // Four legs bring the plate back to its starting corner.
            if (_isOneWay && cornersVisited >= 4)
            {
                SetWalkAnim(false);
                break;
            }

            targetIndex = (targetIndex + 1) % 4;
        }
    }

    /// <summary>
    /// Interpolates from the current position over distance / _moveSpeed seconds (4 units at speed
    /// 2 take 2 s). It then sets the target exactly, absorbing the last frame's shortfall.
    /// </summary>
    private async UniTask MoveToAsync(Vector3 targetPos)
    {
        SetWalkAnim(true);

        Vector3 startPos = transform.position;
        float distance = Vector2.Distance(startPos, targetPos);
        // For moves under 0.01 units it returns with Walk already on and the facing unchanged.
        if(distance < 0.01f)
            return;

        float duration = distance / _moveSpeed;
        float elapsed = 0f;

        Vector3 direction = (targetPos - startPos).normalized;
        _itemSpriteTransform.localScale = new Vector3(direction.x > 0 ? -1 : 1, 1, 1);

        while (elapsed < duration)
        {
            if (_cancellationTokenSource == null || _cancellationTokenSource.IsCancellationRequested)
                break;

            float t = elapsed / duration;
            transform.position = Vector3.Lerp(startPos, targetPos, t);
            elapsed += Time.deltaTime;
            await UniTask.Yield(PlayerLoopTiming.Update, _cancellationTokenSource.Token);
        }

        transform.position = targetPos;
    }

    public override void Kill(bool success)
    {
        base.Kill(success);
        StopMovement();
    }
    
    /// <summary>
    /// Cancels without disposing; the next SetInfoInternal disposes the source.
    /// </summary>
    public void StopMovement()
    {
        _cancellationTokenSource?.Cancel();
        SetWalkAnim(false);
    }

    private async UniTask WaitAsync()
    {
        SetWalkAnim(false);
        // With no source, the wait cannot be cancelled.
        await UniTask.WaitForSeconds(_waitDuration, cancellationToken: _cancellationTokenSource?.Token ?? CancellationToken.None);
    }

    private void SetWalkAnim(bool isWalking)
    {
        _playerAnimators.ForEach(animator => animator.SetBool(WalkHash, isWalking));
    }

    protected override void OnSuccess()
    {
        base.OnSuccess();
        StopMovement();
    }

    /// <summary>
    /// Only cancels movement; the Walk animation is left as it is.
    /// </summary>
    public override void OnDespawned()
    {
        base.OnDespawned();
        _cancellationTokenSource?.Cancel();
    }
}
