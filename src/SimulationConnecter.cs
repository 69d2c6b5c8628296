/*
 * Fakes a 2D fall with height. Simulate reparents the object under a temporary sorted parent at
 * ground level and registers it with DeadSimulator, which reports height, ground distance and
 * rotation back through UpdatePhysics. MagnetSimulate unregisters it and runs an async lift over
 * 30% of the duration, then a flight onto a target over 70%, followed by a break effect and sound.
 * It then follows the target with a short shake until its token is cancelled. The ground point
 * (parent and shadow) is tracked separately from the visual height, and _lastHeight carries the
 * height from the physics phase into the magnet phase.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using CyvaVan;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// 객체의 중력 시뮬레이션을 담당하는 클래스
/// 포물선 형태의 이동과 회전을 제어하며, 자연스러운 낙하 효과를 구현
/// </summary>
public class SimulationConnecter : MonoBehaviour, IPoolable
{
    /// <summary>
    /// Kept on the ground point with identity rotation while the object rises and spins above it.
    /// </summary>
    [SerializeField]
    private SpriteRenderer _shadowRenderer;
    
    // 지형과의 충돌 높이
    [SerializeField]
    private float _height = 1f;

    // 물리 시뮬레이션 파라메터
    [SerializeField]
    private float _mass = 1f;           // 질량
    [SerializeField]
    private float _gravityScale = 1f;    // 중력 배율
    [SerializeField]
    private float _angularDrag = 0.05f;  // 회전 저항

    [SerializeField]
    private GameObject breakEffectPrefab;

    [SerializeField]
    private SoundEnum breakSound;

    [SerializeField]
    private SoundEnum dropSound;

    // 회전 속도를 제어하는 애니메이션 커브
    public AnimationCurve RotationCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 0f);
    
    // 시뮬레이션 초기 상태
    private Vector2 _startPos;              // 시작 위치
    /// <summary>
    /// Searched in inactive children as well, disabled on Awake, and handed to DeadSimulator in
    /// Simulate.
    /// </summary>
    private Collider2D _collider2D;         // 충돌 처리용 컬라이더
    private Vector2 _velocity;              // 이동 속도
    private float _rotateVelocity;          // 회전 속도
    /// <summary>
    /// Replaced on every Simulate, which cancels the previous shadow fade first.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource; // 비동기 작업 취소 토큰
    private GameObject _parentObject;       // 시뮬레이션 동안의 부모 오브젝트
    /// <summary>
    /// Height above the ground point from the last physics update; the magnet phase starts from it
    /// and OnDespawned resets it to 0.
    /// </summary>
    private float _lastHeight;              // 마지막으로 계산된 높이
    /// <summary>
    /// A new MagnetSimulate, Simulate or OnDespawned cancels this, ending any running magnet
    /// sequence including its endless follow loop.
    /// </summary>
    private CancellationTokenSource _magnetCancellationTokenSource; // 자력 시뮬레이션 취소 토큰
    
    private struct PhysicsData
    {
        public float Height;
        public float MoveDistance;
        public Quaternion Rotation;
        public float Time;
    }
    
    public int ConnecterID = 0;
    /// <summary>
    /// The lift raises the object this much above _lastHeight.
    /// </summary>
    private const float HeightUpHeight = 0.28f;
    /// <summary>
    /// During the lift the ground point drifts this far toward the target's ground point.
    /// </summary>
    private const float HeightUpDistance = 0.075f;
    
    private void Awake()
    {
        GetCollider();
    }

    private void GetCollider()
    {
        _collider2D = GetComponentInChildren<Collider2D>(true);
        if (_collider2D != null)
        {
            // Stays off until the physics side takes it over.
            _collider2D.enabled = false;
        }
    }
    
    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.cyan;
        // Draws the line from the object down to the ground point it uses as a height origin.
        Gizmos.DrawLine(transform.position, transform.position - new Vector3(0, _height, 0));
    }

    /// <summary>
    /// 시뮬레이션을 위한 임시 부모 오브젝트 생성
    /// </summary>
    private void GetParentObject()
    {
        GameObject go = new GameObject(gameObject.name + "_SimulateParent");
        // sortAtRoot makes this group sort independently of any enclosing sorting group.
        var sortingGroup = go.AddComponent<SortingGroup>();
        sortingGroup.sortAtRoot = true;
        
        go.transform.SetParent(transform.parent, true);
        // The parent sits on the ground point, _height below the object, so it and the shadow
        // share ground coordinates.
        go.transform.position = transform.position - new Vector3(0, _height, 0);
        transform.SetParent(go.transform, true);
        // Activated here so a pooled object that was inactive becomes visible when thrown.
        gameObject.SetActive(true);
        _parentObject = go;
    }
    
    /// <summary>
    /// 시뮬레이션 완료 후 부모 오브젝트 정리
    /// </summary>
    private void RemoveParentObject()
    {
        if (_parentObject != null)
        {
            // Returns the object to the parent the temporary parent was placed under, then
            // destroys the temporary one.
            transform.SetParent(_parentObject.transform.parent, true);
            Destroy(_parentObject);
            _parentObject = null;   
        }
    }

    /// <summary>
    /// 중력 시뮬레이션 시작
    /// </summary>
    /// <param name="velocity">이동 방향과 속도</param>
    /// <param name="rotateVelocity">회전 속도</param>
    public void Simulate(Vector2 velocity, float rotateVelocity)
    {
        // Stops any magnet sequence so it does not write positions alongside the physics updates.
        _magnetCancellationTokenSource?.Cancel();

        if(_collider2D == null)
        {
            GetCollider();
            // With no collider even after a retry, nothing is reparented or registered.
            if (_collider2D == null)
            {
                return;
            }
        }

        GetParentObject();
        
        _velocity = velocity;
        // A zero velocity is replaced by right so the normalized direction in UpdatePhysics is
        // defined; AddConnecter still receives the caller's original velocity.
        if (_velocity == Vector2.zero) _velocity = Vector2.right;
        _rotateVelocity = rotateVelocity;
        // The ground point the physics distance is measured from.
        _startPos = transform.position - new Vector3(0, _height, 0);
        
        // 이전 시뮬레이션 취소 후 새로운 토큰 생성
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource = new CancellationTokenSource();
        
        if (_shadowRenderer != null)
        {
            // 그림자를 투명하게 초기화한 뒤 페이드 인
            _shadowRenderer.DOFade(0f, 0f);

            // Fades the shadow in over 0.5 s; a newer Simulate cancels this fade through the
            // token.
            _shadowRenderer.DOFade(0.25882352941176470588235294117647f, 0.5f).WithCancellation(_cancellationTokenSource
                .Token);
        }
        
        // 물리 시뮬레이션 매니저에 등록
        MonoSingleton<DeadSimulator>.Instance.AddConnecter(this, velocity, rotateVelocity, _height, _mass,
            _gravityScale, _angularDrag, _collider2D);
    }

    /// <summary>
    /// 물리 시뮬레이션 중지
    /// </summary>
    public void UnSimulate()
    {
        // Also called from OnDestroy and OnDespawned so the simulator stops sending updates to
        // this object.
        MonoSingleton<DeadSimulator>.Instance.RemoveConnecter(this);
    }

    /// <summary>
    /// 착지 완료시 호출되는 메서드
    /// </summary>
    public void OnLanded(Vector2 position)
    {
        // Plays at the landing position given by the caller, audible between 0.2 and 30 units.
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
        {
            SoundEnum = dropSound,
            Position = position,
            Volume = 1,
            MinDistance = 0.2f,
            MaxDistance = 30f
        });
    }

    /// <summary>
    /// 물리 연산 결과 적용
    /// </summary>
    public void UpdatePhysics(float height, float moveDistance, Quaternion rotation)
    {
        // Kept so MagnetSimulate can start from the current height.
        _lastHeight = height;
        
        if (_velocity.x < 0)
        {
            moveDistance *= -1;
        }
        
        transform.rotation = rotation;
        // The ground point is the start plus the distance along the normalized velocity; height is
        // added only to this transform below.
        Vector2 newPosition = _startPos + _velocity.normalized * moveDistance;

        if (_parentObject != null)
        {
            _parentObject.transform.position = newPosition;
            // The parent's rotation is reset so the spin stays on this transform alone.
            _parentObject.transform.rotation = Quaternion.identity;    
        }
        transform.position = newPosition + new Vector2(0, height);

        if (_shadowRenderer != null)
        {
            _shadowRenderer.transform.position = newPosition;
            _shadowRenderer.transform.rotation = Quaternion.identity;
        }
    }

    private void OnDestroy()
    {
        UnSimulate();
    }

    public void OnSpawned()
    {
    }

    public void OnDespawned()
    {
        UnSimulate();
        _magnetCancellationTokenSource?.Cancel();
        _lastHeight = 0f;
    }

    /// <summary>
    /// 자력 시뮬레이션 시작
    /// </summary>
    /// <param name="targetTransform">목표 위치</param>
    /// <param name="heightCurve">높이 변화 커브</param>
    /// <param name="moveDistanceCurve">이동 거리 커브</param>
    /// <param name="duration">지속 시간</param>
    /// <param name="height">목표 높이</param>
    public void MagnetSimulate(Transform targetTransform, AnimationCurve heightCurve, AnimationCurve moveDistanceCurve, float duration, float height)
    {
        // A null target does nothing, leaving any running physics or magnet sequence as it is.
        if (targetTransform == null) return;
        
        // Unregistered first so DeadSimulator stops overwriting the magnet motion.
        MonoSingleton<DeadSimulator>.Instance.RemoveConnecter(this);
        _magnetCancellationTokenSource?.Cancel();
        _magnetCancellationTokenSource = new CancellationTokenSource();
        MagnetSimulateAsync(targetTransform, heightCurve, moveDistanceCurve, duration, height).Forget();
    }

    /// <summary>
    /// 상승 단계 시뮬레이션
    /// </summary>
    private async UniTask HeightUpAsync(AnimationCurve heightCurve, float duration, Vector2 initialPosition, Quaternion initialRotation, Transform targetTransform, float targetHeight)
    {
        float elapsed = 0f;
        while (elapsed < duration)
        {
            if (_magnetCancellationTokenSource == null || _magnetCancellationTokenSource.IsCancellationRequested)
                break;

            elapsed += Time.deltaTime;
            // Clamped so an overshooting last frame still evaluates the curve at 1.
            float normalizedTime = Mathf.Clamp01(elapsed / duration);

            float height = heightCurve.Evaluate(normalizedTime);
            float rotationProgress = RotationCurve.Evaluate(normalizedTime);
            
            // The curve value is the lift fraction: with _lastHeight 0.5 and a curve value of 0.5
            // the height is 0.5 + 0.14 = 0.64.
            float currentHeight = _lastHeight + Mathf.Lerp(0, HeightUpHeight, height);
            // Direction from the start toward the target's ground point (the target position minus
            // targetHeight), scaled to HeightUpDistance.
            Vector2 heightUpMoveDistance = ((Vector2)(targetTransform.position - new Vector3(0, targetHeight, 0)) - initialPosition).normalized * HeightUpDistance;
            Vector2 groundPosition = Vector2.Lerp(initialPosition, initialPosition + heightUpMoveDistance, height);
            
            if (_parentObject != null)
            {
                _parentObject.transform.position = groundPosition;
                _parentObject.transform.rotation = Quaternion.identity;
            }
            
            transform.position = groundPosition + new Vector2(0, currentHeight);
            // A RotationCurve value of 1 adds a full 360° turn on top of the starting rotation.
            transform.rotation = initialRotation * Quaternion.Euler(0, 0, rotationProgress * 360f);
            
            if (_shadowRenderer != null)
            {
                _shadowRenderer.transform.position = groundPosition;
                _shadowRenderer.transform.rotation = Quaternion.identity;
            }

            await UniTask.Yield(_magnetCancellationTokenSource.Token);
        }
        // Adds the full HeightUpHeight whatever the curve's last value was, and also when the loop
        // exited early.
        _lastHeight = _lastHeight + HeightUpHeight;
    }

    /// <summary>
    /// 이동 단계 시뮬레이션
    /// </summary>
    private async UniTask MoveAsync(AnimationCurve moveDistanceCurve, float duration, Vector2 initialPosition, Quaternion initialRotation, Transform targetTransform, float targetHeight)
    {
        float elapsed = 0f;
        while (elapsed < duration)
        {
            if (_magnetCancellationTokenSource == null || _magnetCancellationTokenSource.IsCancellationRequested)
                break;

            elapsed += Time.deltaTime;
            float normalizedTime = Mathf.Clamp01(elapsed / duration);

            float moveDistance = moveDistanceCurve.Evaluate(normalizedTime);

            // The height blends from _lastHeight to targetHeight while the ground point moves to
            // the target minus targetHeight, so at a curve value of 1 the visual position equals
            // the target position.
            float currentHeight = Mathf.Lerp(_lastHeight, targetHeight, moveDistance);
            Vector2 groundPosition = Vector2.Lerp(initialPosition, (Vector2)(targetTransform.position - new Vector3(0, targetHeight, 0)), moveDistance);

            if (_parentObject != null)
            {
                _parentObject.transform.position = groundPosition;
                _parentObject.transform.rotation = Quaternion.identity;
            }
            
            transform.position = new Vector2(groundPosition.x, groundPosition.y + currentHeight);
            // The rotation blends into the target's rotation by the same curve factor.
            transform.rotation = Quaternion.Slerp(initialRotation, targetTransform.rotation, moveDistance);

            if (_shadowRenderer != null)
            {
                _shadowRenderer.transform.position = groundPosition;
                _shadowRenderer.transform.rotation = Quaternion.identity;
            }

            await UniTask.Yield(_magnetCancellationTokenSource.Token);
        }
    }
    
    /// <summary>
    /// 자력 시뮬레이션 전체 과정 관리
    /// </summary>
    private async UniTask MagnetSimulateAsync(Transform targetTransform, AnimationCurve heightCurve, AnimationCurve moveDistanceCurve, float duration, float height)
    {
        // Visual position minus height gives the ground point the lift starts from.
        Vector3 startPosition = transform.position - new Vector3(0, _lastHeight, 0);
        Quaternion startRotation = transform.rotation;
        
        // The duration is split 30/70 between lift and flight: 1 s gives 0.3 s of lift and 0.7 s
        // of flight.
        await HeightUpAsync(heightCurve, duration * 0.3f, startPosition, startRotation, targetTransform, height);
        
        // Recomputed because the lift moved the object and _lastHeight now includes
        // HeightUpHeight.
        startPosition = transform.position - new Vector3(0, _lastHeight, 0);
        startRotation = transform.rotation;
        await MoveAsync(moveDistanceCurve, duration * 0.7f, startPosition, startRotation, targetTransform, height);
        
        if (breakEffectPrefab != null)
        {
            NetworkSingleton<EffectManager>.Instance.CreateEffect(breakEffectPrefab, targetTransform.position);
        }

        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
        {
            SoundEnum = breakSound,
            Position =  targetTransform.position,
            Volume = 1,
            MinDistance = 0.2f,
            MaxDistance = 30f
        });
        
        // The object goes back to its previous parent and snaps exactly onto the target.
        RemoveParentObject();
        transform.position = targetTransform.position;
        transform.rotation = targetTransform.rotation;

        // The shadow fade and shake run only while this sequence is still uncancelled.
        if (_magnetCancellationTokenSource == null || _magnetCancellationTokenSource.IsCancellationRequested)
        {
            return;
        };

        if (_shadowRenderer != null)
        {
            _shadowRenderer.DOFade(0f, 0.2f).WithCancellation(_magnetCancellationTokenSource.Token);
        }
        
        // Helper object whose shaken position, around the origin, is used as an offset added to
        // the target's position.
        var shakeObject = new GameObject("ShakeObject");
        try
        {
            shakeObject.transform.position = Vector2.zero;
            // Shakes for 0.3 s with strength 0.6, vibrato 80 and randomness 90, then OnComplete
            // returns the offset to zero.
            shakeObject.transform.DOShakePosition(0.3f, 0.6f, 80, 90f, false, true, ShakeRandomnessMode.Full)
                                 .OnComplete(() => shakeObject.transform.position = Vector2.zero)
                                 .WithCancellation(_magnetCancellationTokenSource.Token);
            
            // Has no other exit: the object keeps following the target until the magnet token is
            // cancelled.
            while (true)
            {
                if (_magnetCancellationTokenSource == null || _magnetCancellationTokenSource.IsCancellationRequested)
                {
                    break;
                }

                var combinedPosition = targetTransform.position + shakeObject.transform.position;
                transform.position = combinedPosition;
                transform.rotation = targetTransform.rotation;

                if (_shadowRenderer != null)
                {
                    // The shadow stays _lastHeight below the shaken position.
                    _shadowRenderer.transform.position = combinedPosition - new Vector3(0, _lastHeight, 0);
                    _shadowRenderer.transform.rotation = Quaternion.identity;
                }
                await UniTask.Yield(_magnetCancellationTokenSource.Token);
            }
        }
        finally
        {
            // Runs on a break or an exception, so the helper and its tween never outlive the
            // sequence.
            if (shakeObject != null)
            {
                shakeObject.transform.DOKill();
                Destroy(shakeObject);
            }
        } 
    }
}
