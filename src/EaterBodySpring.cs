/*
 * Makes this object trail a generated target transform through a damped spring that is simulated
 * once per physics step, then smooths rendering by interpolating between physics-step positions in
 * Update. The pool spawn hook snaps the body to the target, clears its velocity and interpolation
 * state, and starts an async loop that calls UpdateSpring after each fixed update until despawn or
 * destroy cancels its token source. The previous position, current position and step time are
 * shared between that loop and Update, and each reset path rewrites all three so interpolation
 * does not blend from an old point. A non-positive scaled max distance makes both loops follow the
 * target rigidly.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

public class EaterBodySpring : MonoBehaviour, IPoolable
{
    [Header("Spring Settings")] 
    [SerializeField] private float _springStrength = 300f;
    [SerializeField] private float _damping = 5f;
    [SerializeField] private float _maxDistance = 10f;
    
    [Header("Movement Limits")]
    [SerializeField] private float _maxSpeed = 60f;
    
    [Header("Render Smoothing")]
    [SerializeField] private bool _useUpdateInterpolation = true;
    
    private Vector3 _velocity = Vector3.zero;
    [SerializeField] private float _repulsionDistance = 0.3f;
    private Transform _target;
    [SerializeField] private float _restLength;
    private Vector3 _previousFixedPosition;
    private Vector3 _currentFixedPosition;
    private float _lastFixedPositionTime;
    
    public float RepulsionDistance => _repulsionDistance * Mathf.Abs(this.transform.lossyScale.x);
    /// <summary>
    /// Scaled by the absolute x of the world scale, so 10 at a scale of -0.5 gives 5, and a
    /// mirrored body keeps the same limit.
    /// </summary>
    public float MaxDistance => _maxDistance * Mathf.Abs(this.transform.lossyScale.x);

    private Vector3 _restPosition;
    private Vector3 _lastPosition;
    /// <summary>
    /// Sign of the x scale after the last step, which UpdateSpring compares against to detect that
    /// the body was flipped.
    /// </summary>
    private bool _lastScaleIsPositive;
    private CancellationTokenSource _cancellationTokenSource;
    
    /// <summary>
    /// The target is made a sibling under the same parent rather than a child, so it does not move
    /// along with this body.
    /// </summary>
    private void CreateTarget()
    {
        // eaterBodyのターゲット用のTransformを生成
        var targetTransform = new GameObject("EaterBodySpringTarget").transform;
        targetTransform.SetParent(this.transform.parent);
        targetTransform.position = this.transform.position;
        targetTransform.rotation = this.transform.rotation;
        _target = targetTransform;
    }

    private void Awake()
    {
        // Awake is also called from OnSpawned, so the target is only created when none exists yet.
        if (_target == null)
        {
            CreateTarget();
        }
        
        // ターゲットがある場合は常にターゲットを基準にする
        if (_target != null)
        {
            _restPosition = _target.position;
        }
        else
        {
            _restPosition = this.transform.position;
        }
        _lastPosition = transform.position;
        _lastScaleIsPositive = transform.lossyScale.x > 0;
        
        // 補間用の初期化
        _previousFixedPosition = transform.position;
        _currentFixedPosition = transform.position;
        _lastFixedPositionTime = Time.time;
    }
    
    /// <summary>
    /// The rigid-follow branch mirrors the one in UpdateSpring so the body snaps to the target
    /// every frame, not just every physics step.
    /// </summary>
    private void Update()
    {
        // ターゲットがある場合は常にターゲットに追従
        if (_target != null && MaxDistance <= 0)
        {
            // 完全にターゲットに追従
            _velocity = Vector3.zero;
            _restPosition = _target.position;
            transform.position = _restPosition;
            _lastPosition = transform.position;
            _lastScaleIsPositive = transform.lossyScale.x > 0;
            _previousFixedPosition = transform.position;
            _currentFixedPosition = transform.position;
            _lastFixedPositionTime = Time.time;
            return;
        }
        
        // スプリング計算とターゲット追従をFixedUpdateに移動
        
        // FixedUpdateとの差分を補間
        if (!_useUpdateInterpolation)
        {
            return;
        }
        var fixedDeltaTime = Time.fixedDeltaTime;
        if (fixedDeltaTime <= 0)
        {
            return;
        }

        // For example, 0.01 seconds after a step with a 0.02 fixed step gives 0.5, which renders
        // halfway between the previous and the current step positions.
        var interpolationValue = Mathf.Clamp01((Time.time - _lastFixedPositionTime) / fixedDeltaTime);
        transform.position = Vector3.Lerp(_previousFixedPosition, _currentFixedPosition, interpolationValue);
    }

    private async UniTask UpdateSpringAsync()
    {
        // The existing source is reused unless it is missing or already cancelled, which is the
        // case after a despawn.
        if (_cancellationTokenSource == null || _cancellationTokenSource.IsCancellationRequested)
        {
            _cancellationTokenSource = new CancellationTokenSource();
        }

        var token = _cancellationTokenSource.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                // Uses Unity's overloaded equality to stop the loop once this component has been
                // destroyed.
                if (this == null)
                {
                    return;
                }
                
                // One step runs immediately, and each further step runs after the next fixed
                // update.
                UpdateSpring(Time.fixedDeltaTime);

                await UniTask.WaitForFixedUpdate(token);
            }
        }
        catch (OperationCanceledException)
        {
            // キャンセル時は何もしない
        }
    }
    private void UpdateSpring(float deltaTime)
    {
        
        if (_target == null)
        {
            return;
        }
            
        // 前回の更新で計算された最終位置を開始位置として使用
        // これにより、補間された位置からスプリング計算が始まる
        if (_useUpdateInterpolation)
        {
            // Starts from the last simulated position rather than the interpolated one Update
            // wrote, so rendering does not feed back into the physics.
            transform.position = _currentFixedPosition;
        }
            
        // ターゲット追従処理
        _restPosition = _target.position;
        
        var maxDistance = MaxDistance;
            
        if (maxDistance <= 0)
        {
            // 完全にターゲットに追従
            _velocity = Vector3.zero;
            transform.position = _restPosition;
            _lastPosition = transform.position;
            _lastScaleIsPositive = transform.lossyScale.x > 0;
            _previousFixedPosition = transform.position;
            _currentFixedPosition = transform.position;
            _lastFixedPositionTime = Time.time;
            return;
        }
        
        // 位置情報の管理（FixedUpdateでのスケール反転対応）
        _previousFixedPosition = _currentFixedPosition;
        
        // スケールが反転していない場合のみ前回の最終位置から再開
        if (_lastScaleIsPositive == transform.lossyScale.x > 0)
        {
            // If the scale sign changed, the transform's current position is kept instead of the
            // stored one.
            transform.position = _lastPosition;
        }
        
        // スプリング計算 - ワールド座標で位置の差分を計算
        var restToBodyVec = transform.position - _restPosition;
        var distanceFromRest = restToBodyVec.magnitude;
        
        // 最大距離を超えている場合は制限（早期リターン回避）
        if (distanceFromRest > maxDistance)
        {
            var clampedDir = restToBodyVec.normalized;
            // For example, with a limit of 10 and the body 12 units away, it is moved to 10 units
            // along the same direction.
            transform.position = _restPosition + clampedDir * maxDistance;
            restToBodyVec = clampedDir * maxDistance;
            distanceFromRest = maxDistance;
        }
        
        // Negative when the body is closer than the rest length, which turns the spring force into
        // a push away from the target.
        var extensionLength = distanceFromRest - _restLength;
        
        // 復元力の計算（最適化: Vector3.normalized 1回のみ）
        var springForce = Vector3.zero;
        // Skips nearly coincident points so a near-zero vector is not normalized.
        if (distanceFromRest > 0.001f)
        {
            // With a rest length of 0, a distance of 2 and a strength of 300, the force is 600
            // toward the target, adding 12 units per second at a 0.02 step before damping.
            springForce = -restToBodyVec.normalized * extensionLength * _springStrength;
        }
        
        // 減衰力の計算
        var dampingForce = -_velocity * _damping;
        
        var totalForce = springForce + dampingForce;
        
        // 速度の更新
        _velocity += totalForce * deltaTime;
        
        // 最大速度を制限
        if (_velocity.magnitude > _maxSpeed)
        {
            _velocity = _velocity.normalized * _maxSpeed;
        }
        
        // 位置の更新
        transform.position += _velocity * deltaTime;
        
        // 最終位置を保存 - scaleが反転している場合は参照しない
        // 次回の開始位置として使用
        _lastPosition = transform.position;
        _lastScaleIsPositive = transform.lossyScale.x > 0;
        
        // 次回のUpdateで使用する位置情報を更新
        _currentFixedPosition = transform.position;
        // Update measures its interpolation progress from this time.
        _lastFixedPositionTime = Time.time;
    }

    /// <summary>
    /// Unlike the spawn path, this leaves the stored scale sign unchanged.
    /// </summary>
    public void ResetToTarget()
    {
        if (_target != null)
        {
            transform.position = _target.position;
            _velocity = Vector3.zero;
            _restPosition = _target.position;
            _lastPosition = transform.position;
            _previousFixedPosition = transform.position;
            _currentFixedPosition = transform.position;
            _lastFixedPositionTime = Time.time;
        }
    }
    
    /// <summary>
    /// Velocity and target are untouched, so the spring pulls the body back from the new position
    /// on the next step.
    /// </summary>
    public void SetPosition(Vector3 position)
    {
        transform.position = position;
        _lastPosition = position;
        // 補間用の位置情報も更新
        _previousFixedPosition = position;
        _currentFixedPosition = position;
        _lastFixedPositionTime = Time.time;
    }
        
    /// <summary>
    /// Added straight to velocity as an impulse without a deltaTime factor; the speed cap is
    /// applied only after the next step's forces.
    /// </summary>
    public void AddForce(Vector3 force)
    {
        _velocity += force;
    }

    private void OnDestroy()
    {
        // Skips a source already cancelled by OnDespawned so it is not cancelled or disposed
        // again.
        if (_cancellationTokenSource is null || _cancellationTokenSource.IsCancellationRequested)
        {
            return;
        }
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position, RepulsionDistance);
        
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(transform.position, MaxDistance);
    }
    
    public void OnSpawned()
    {
        if (_target == null)
        {
            // Runs the initialization by hand for a pooled object that has not been set up yet.
            Awake();
        }
        if (_target == null)
        {
            return;
        }
        transform.position = _target.position;
        _lastPosition = transform.position;
        _restPosition = transform.position;
        _velocity = Vector3.zero;
        
        // 補間用の初期化
        _previousFixedPosition = transform.position;
        _currentFixedPosition = transform.position;
        _lastFixedPositionTime = Time.time;
        
        // The loop makes a fresh token source here, because despawning leaves the old one
        // cancelled.
        UpdateSpringAsync().Forget();
    }

    public void OnDespawned()
    {
        // Cancelling makes the spring loop exit on its next wait or check.
        if (_cancellationTokenSource is null || _cancellationTokenSource.IsCancellationRequested)
        {
            return;
        }
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();
    }
}
