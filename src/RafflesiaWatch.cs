/*
 * Each frame, the boss picks from a fixed list of pose angles the one closest to where it should
 * look, tweens a displayed angle toward that pose, and writes a 0–1 LookAngle value into the
 * animator. The aim comes from the current target entity while target tracking is on, and from the
 * last ClientSetWatchDir direction otherwise. When the chosen pose changes, Update cancels the
 * running tweens, starts two 0→1 progress tweens and picks start and end pivots; GetLookAngle then
 * turns the progress into pivot rotations and the look value. A child AnimationActiveControl
 * reports which animation piece is shown, and OnActiveIndexChanged uses it to record the pivot
 * above that piece and switch the AnimationTransformControls between left and right layouts.
 * LateUpdate draws a cubic Bézier neck line, and RotateByRatio eases each part toward a blend of
 * two stored poses chosen by target distance.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;

/// <summary>
/// RafflesiaWatch - RafflesiaBoss의 시선 및 조준 시스템
/// 
/// 역할:
/// - RafflesiaBoss가 타겟을 바라보는 시선 방향을 계산 (여러 애니메이션 조각의 앵커 배치 조합)
/// - AnimationActiveControl을 통해 애니메이션 조각의 활성 위치를 자동으로 관리
/// - 타겟 추적, 방향 설정, Floor 표면 감지를 담당
/// </summary>
[ExecuteAlways]
public class RafflesiaWatch : BossWatch
{
    #region Fields

    /// <summary>animation curve for the watcher</summary>
    [SerializeField]
    private AnimationCurve _animationCurve;

    /// <summary>big change animation curve for the watcher</summary>
    [SerializeField]
    private AnimationCurve _animationBigCurve;

    /// <summary>cached animator property hash id : LookAngle</summary>
    private static readonly int LookAngleHash = Animator.StringToHash("LookAngle");

    /// <summary>current animation angle</summary>
    private float _currentAnimationAngle;

    /// <summary>animation angle (float value)</summary>
    private float _animationAngle;

    /// <summary>target angle for the animation</summary>
    private float _targetAngle;

    /// <summary>animation angle the current tween starts from</summary>
    private float _tweenStartAngle;

    /// <summary>animation angle the current tween ends at</summary>
    private float _tweenEndAngle;

    /// <summary>dotween progress</summary>
    private float _dotweenProgress;

    /// <summary>rotate progress</summary>
    private float _rotateProgress;

    /// <summary>cached direction</summary>
    private Vector3 _direction;

    /// <summary>cached euler angles</summary>
    private Vector3 _cachedEulerAngles;

    /// <summary>
    /// Used when ClientSetWatchDir gets a time of zero or less, and again whenever
    /// SetWatchCurrentTarget turns tracking on.
    /// </summary>
    private const float DefaultTweenDuration = 0.4f;
    /// <summary>
    /// Degrees: the limit for SetPlusAngle and the size of the pivot swing at the start and end of
    /// each pose change.
    /// </summary>
    private const float RotationAmount = 20f;
    private AnimationTransform _currentPivot;

    /// <summary>
    /// On a side change, each control is set to transform index 1 when looking left and index 0
    /// otherwise, then applied.
    /// </summary>
    [SerializeField] private List<AnimationTransformControl> _animationTransformControls = new();
    /// <summary>
    /// Pose angles that Update snaps the target to. With an empty list, Update returns before
    /// touching the animator.
    /// </summary>
    [SerializeField] private List<float> _animationAngles = new();
    private bool _isLeft = true;
    private float _currentTweenDuration = DefaultTweenDuration;

    /// <summary>
    /// YRatio is the cosine of this angle, and vertical offsets are divided by it before the aim
    /// angle is taken. At 45° the cosine is about 0.707, so a y offset of 1 counts as about 1.41.
    /// </summary>
    [SerializeField] private float _floorAngle = 45f;

    /// <summary>
    /// Pairs a pivot transform with a look value in GetLookAngle's 0–180 range. Update matches
    /// pivots to poses by exact float equality with this Angle.
    /// </summary>
    [System.Serializable]
    private class AnimationTransform
    {
        public Transform Transform;
        public float Angle;
    }

    [SerializeField] private List<AnimationTransform> _pivots = new();

    /// <summary>
    /// Each frame these get (distance − 1) / 8 while a target is tracked, or 1 when none is
    /// tracked.
    /// </summary>
    [SerializeField] private List<RotateByRatio> _rotateByRatios = new();
    [SerializeField] private LineRenderer _neckLineRenderer;
    [SerializeField] private List<Transform> _neckEndTransforms = new();

    [SerializeField] private Transform _neckStartTransform;
    
    /// <summary>
    /// Number of Bézier samples per world unit of neck length.
    /// </summary>
    [SerializeField] private int _segmentPerUnit = 3;

    /// <summary>
    /// Last target sent to clients, so the RPC fires only when the target changes.
    /// </summary>
    private Entity _prevTargetEntity;
    /// <summary>
    /// The pivot swinging out (start) and the pivot swinging in (end) during the current pose
    /// tween, with their swing angles below.
    /// </summary>
    private AnimationTransform _startPivot;
    private AnimationTransform _endPivot;
    private float _startTargetAngle;
    private float _endTargetAngle;
    private bool _isFlip;

    #endregion

    #region Properties

    /// <summary>current animation angle</summary>
    public float CurAnimationAngle => _currentAnimationAngle;

    /// <summary>target animation angle ( float value )</summary>
    private float TargetAngle
    {
        get => _targetAngle;
        set => _targetAngle = value;
    }

    /// <summary>
    /// Reads _isLeft, which is recomputed on each active-index change, whereas IsFlip below reads
    /// the base field isWatchingLeft.
    /// </summary>
    public override bool IsWatchingLeft => _isLeft;

    protected float YRatio => Mathf.Cos(_floorAngle * Mathf.Deg2Rad);

    #endregion

    private BossBase _bossBase;

    private void Awake()
    {
        // The subscription needs an AnimationActiveControl on this object or a child.
        _bossBase = GetComponent<BossBase>();
        GetComponentInChildren<AnimationActiveControl>().OnActiveIndexChanged += OnActiveIndexChanged;
    }

    private float _plusAngle = 0f;

    /// <summary>
    /// set the plus angle
    /// </summary>
    /// <param name="angle">plus angle</param>
    public void SetPlusAngle(float angle)
    {
        // For example, 35 becomes 20 and −50 becomes −20.
        _plusAngle = Mathf.Clamp(angle, -RotationAmount, RotationAmount);
    }

    public float PlusAngle => _plusAngle;

    public bool IsFlip => isWatchingLeft;

    /// <summary>
    /// update the anchor to the active object
    /// </summary>
    /// <param name="activeObject">active object</param>
    private void OnActiveIndexChanged(GameObject activeObject)
    {
        _isLeft = GetIsLeft(_animationAngle);
        if (activeObject != null)
        {
            // Searches the object and up to five ancestors. If no pivot is found there,
            // _currentPivot becomes null and CurrentPivot falls back.
            _currentPivot = FindParentPivots(activeObject.transform, 6);
        }

        // Controls are reapplied only when the side actually changes.
        if (isWatchingLeft == _isLeft) return;

        isWatchingLeft = _isLeft;
        int index = _isLeft ? 1 : 0;
        for (int i = 0; i < _animationTransformControls.Count; i++)
        {
            var animationTransformControl = _animationTransformControls[i];
            animationTransformControl.CurrentTransformIndex = index;
            animationTransformControl.ApplyTransform();
        }
    }

    private AnimationTransform FindParentPivots(Transform current, int count)
    {
        if (count <= 0) return null;
        if (current == null) return null;

        AnimationTransform foundPivot = null;
        foreach (var pivot in _pivots)
        {
            if (pivot.Transform == current)
            {
                foundPivot = pivot;
                break;
            }
        }

        if (foundPivot != null) return foundPivot;
        return FindParentPivots(current.parent, count - 1);
    }

    /// <summary>
    /// Shifts the angle by 180 and wraps it. For example, 200 → 20 (left), 90 → 270 (not left), −90
    /// → 90 (left), and exactly 180 → 0 (not left).
    /// </summary>
    private bool GetIsLeft(float angle)
    {
        angle %= 360;
        angle += 180;
        angle %= 360;
        return angle > 0 && angle < 180;
    }

    [ClientRpc]
    void SetTargetEntity(Entity entity)
    {
        // The host already set the target on the server, so only pure clients apply it.
        if (NetworkServer.active) return;

        _bossBase.SearchTarget.SetTarget(entity, false);
    }

    public Transform CurrentPivot
    {
        get
        {
            if (_currentPivot != null && _currentPivot.Transform != null) return _currentPivot.Transform;
            if (_endPivot != null && _endPivot.Transform != null) return _endPivot.Transform;
            // Final fallback, which needs at least one entry in _pivots.
            return _pivots[0].Transform;
        }
    }

    /// <summary>
    /// Update the watch angle
    /// </summary>
    private void Update()
    {
        // With ExecuteAlways, Update also runs in the editor; this keeps edit mode from starting
        // tweens or driving the animator.
        if (!Application.isPlaying) return;


        if (_isWatchCurrentTarget)
        {
            Entity currentTarget = _bossBase.SearchTarget.TargetEntity;
            if (currentTarget == null) return;

            if (_prevTargetEntity != currentTarget)
            {
                if (NetworkServer.active)
                {
                    SetTargetEntity(currentTarget);
                }

                _prevTargetEntity = currentTarget;
            }

            // Z is dropped and y is stretched by 1/YRatio, then atan2 − 90 makes 0 mean straight
            // up and −90 mean to the right. For example, a target 2 units above with YRatio 0.707
            // gives a distance of about 2.83, a ratio of about 0.23 and an angle of 0. SetRatio
            // clamps the ratio, so distances of 9 or more give 1.
            _direction = currentTarget.transform.position - _bossBase.CurrentEntity.transform.position;
            _direction.z = 0;
            _direction.y /= YRatio;
            var distance = _direction.magnitude;
            _rotateByRatios.ForEach(r => r.SetRatio((distance - 1) / 8f));
            _direction.Normalize();
            TargetAngle = Mathf.Atan2(_direction.y, _direction.x) * Mathf.Rad2Deg - 90f;
        }
        else
        {
            _rotateByRatios.ForEach(r => r.SetRatio(1));
        }


        if (_animationAngles.Count == 0) return;

        float closestAngle = _animationAngles[0];
        float tweenClosestAngle = _animationAngles[0];
        // Two nearest poses are tracked. closestAngle is nearest to the target and becomes the
        // tween end; tweenClosestAngle is nearest to the angle currently shown and chooses the start
        // pivot.
        float closestDifference = Mathf.Abs(Mathf.DeltaAngle(TargetAngle, _animationAngles[0]));
        float tweenClosestDifference = Mathf.Abs(Mathf.DeltaAngle(_animationAngle, _animationAngles[0]));

        // Index 0 seeds both searches. Because the comparison is a strict <, a tie keeps the
        // earlier entry.
        for (int i = 1; i < _animationAngles.Count; i++)
        {
            float angle = _animationAngles[i];
            float difference = Mathf.Abs(Mathf.DeltaAngle(TargetAngle, angle));

            if (difference < closestDifference)
            {
                closestDifference = difference;
                closestAngle = angle;
            }

            float tweenDifference = Mathf.Abs(Mathf.DeltaAngle(_animationAngle, angle));
            if (tweenDifference < tweenClosestDifference)
            {
                tweenClosestDifference = tweenDifference;
                tweenClosestAngle = angle;
            }
        }

        // A new tween starts only when the nearest pose differs from the last chosen one.
        if (_currentAnimationAngle != closestAngle)
        {
            // Cancelling first stops the old tweens from writing the same progress fields as the
            // new ones.
            WatchCancellationTokenSource?.Cancel();
            WatchCancellationTokenSource = new System.Threading.CancellationTokenSource();

            _currentAnimationAngle = closestAngle;

            // Jumps of more than 90° use the big curve.
            var curve = Mathf.Abs(Mathf.DeltaAngle(_animationAngle, closestAngle)) > 90
                ? _animationBigCurve
                : _animationCurve;

            // The end is set to start + shortest signed delta, so the lerp takes the short way
            // round. For example, from 350 toward 10 the delta is 20 and the end is 370, not a
            // sweep back through 340°.
            _tweenStartAngle = _animationAngle;
            float delta = Mathf.DeltaAngle(_tweenStartAngle, closestAngle);
            _tweenEndAngle = _tweenStartAngle + delta;

            // A negative delta makes the start pivot swing to −RotationAmount and the end pivot
            // arrive from +RotationAmount; a positive delta reverses both.
            bool isLeftDirection = delta < 0;

            _rotateProgress = 0;
            _dotweenProgress = 0;
            DOTween.To(() => _dotweenProgress, x => _dotweenProgress = x, 1.0f, _currentTweenDuration)
                .SetEase(curve)
                .OnComplete(() =>
                {
                    _animationAngle %= 360f;
                })
                .WithCancellation(WatchCancellationTokenSource.Token);
            // Pivot swings follow this second tween, which uses DOTween's default ease rather than
            // the chosen curve.
            DOTween.To(() => _rotateProgress, x => _rotateProgress = x, 1.0f, _currentTweenDuration)
                .WithCancellation(WatchCancellationTokenSource.Token);

            // These calls turn pose angles into 0–180 look values for matching pivots. They also
            // overwrite _animationAngle and rotate the previous pivots, so the GetLookAngle call
            // at the end of Update recomputes both from the tween.
            var startLookAngle = GetLookAngle(tweenClosestAngle);
            var endLookAngle = GetLookAngle(closestAngle);
            
            _endPivot = null;
            _startPivot = null;
            // A pivot with no matching angle stays null; if several pivots match, the last one
            // wins.
            for (var i = 0; i < _pivots.Count; i++)
            {
                var pivot = _pivots[i];
                if (pivot.Angle == startLookAngle)
                {
                    _startPivot = pivot;
                }

                if (pivot.Angle == endLookAngle)
                {
                    _endPivot = pivot;
                }
            }

            _startTargetAngle = isLeftDirection ? -RotationAmount : RotationAmount;
            _endTargetAngle = isLeftDirection ? RotationAmount : -RotationAmount;
        }

        // Dividing by 180 maps the look value into 0–1 for the animator. For example, 90 becomes
        // 0.5.
        float lookAngle = GetLookAngle() / 180;
        _bossBase.BossAnimator.Animator.SetFloat(LookAngleHash, lookAngle);
    }

    /// <summary>
    /// Neck LineRenderer를 업데이트합니다. neck start transform과 neck end transform 사이의 곡선을 그립니다.
    /// </summary>
    private void UpdateNeckLineRenderer()
    {
        if (_neckStartTransform == null || _neckEndTransforms.Count == 0) return;

        Transform activeEndTransform = null;
        // The first active end transform in list order is used.
        foreach (var endTransform in _neckEndTransforms)
        {
            if (endTransform.gameObject.activeInHierarchy)
            {
                activeEndTransform = endTransform;
                break;
            }
        }

        if (activeEndTransform == null) return;

        Vector3 startPos = _neckStartTransform.position;
        Vector3 endPos = activeEndTransform.position;
        
        // 두 점 사이의 거리
        float distance = Vector3.Distance(startPos, endPos);
        
        // 동적으로 positionCount 계산 (최소 2개, 최대는 거리에 비례)
        float calculatedPointCount = Mathf.Max(2, distance * _segmentPerUnit);
        // For example, a distance of 2.4 with 3 per unit gives 7.2, rounded to 7 segments and 8
        // positions. A very short neck still gets 2 segments and 3 positions.
        int pointCount = Mathf.RoundToInt(calculatedPointCount);
        _neckLineRenderer.positionCount = pointCount + 1;
        
        // Transform의 lossyScale을 고려한 방향 벡터 계산
        Vector3 startScale = _neckStartTransform.lossyScale;
        Vector3 endScale = activeEndTransform.lossyScale;
        
        // Transform의 right 벡터를 사용하되, scale의 부호를 고려
        Vector3 startRight = _neckStartTransform.right * Mathf.Sign(startScale.x);
        // With an x scale of −1, the tangent is reversed, so a mirrored end still bends outward.
        Vector3 endRight = activeEndTransform.right * Mathf.Sign(endScale.x);
        
        // 베지어 곡선의 제어점 계산 (거리에 비례한 오프셋)
        float offsetScale = distance * 0.3f;
        
        // Control points sit 0.3 × distance along each end's tangent. For example, a 2-unit neck
        // puts them 0.6 units out.
        Vector3 control1 = startPos + startRight * offsetScale;
        Vector3 control2 = endPos + endRight * offsetScale;
        
        // 베지어 곡선 포인트 계산
        for (int i = 0; i <= pointCount; i++)
        {
            // t runs from 0 to 1 inclusive, so the first and last positions are exactly startPos
            // and endPos.
            float t = (float)i / pointCount;
            Vector3 point = CalculateBezierPoint(startPos, control1, control2, endPos, t);
            _neckLineRenderer.SetPosition(i, point);
        }
    }
    
    /// <summary>
    /// 3차 베지어 곡선 포인트를 계산합니다.
    /// </summary>
    private Vector3 CalculateBezierPoint(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
        float oneMinusT = 1f - t;
        float t2 = t * t;
        float oneMinusT2 = oneMinusT * oneMinusT;
        float oneMinusT3 = oneMinusT2 * oneMinusT;
        float t3 = t2 * t;
        
        // Bernstein weights. At t = 0.5 these are 0.125, 0.375, 0.375 and 0.125.
        return oneMinusT3 * p0 + 3f * oneMinusT2 * t * p1 + 3f * oneMinusT * t2 * p2 + t3 * p3;
    }
    
    /// <summary>
    /// 현재 보이는 애니메이션 조각들을 보간시켜 시선을 구하는 방법
    /// </summary>
    private float GetLookAngle(float start = -1f)
    {
        // The angle comes from the tween lerp unless a start angle is passed; a value of exactly
        // −1 counts as no argument.
        _animationAngle = Mathf.Lerp(_tweenStartAngle, _tweenEndAngle, _dotweenProgress);

        if (start != -1f)
        {
            _animationAngle = start;
        }

        // Update the pivot angles based on rotate progress
        if (_startPivot != null && _startPivot != _endPivot && _startPivot.Transform != null)
        {
            // Pivot world z = parent world z + swing + _plusAngle. The start pivot swings from 0
            // out to its target and is skipped when it is also the end pivot, so the end rotation
            // alone drives it.
            _startPivot.Transform.eulerAngles = new Vector3(
                0,
                0, Mathf.Lerp(0, _startTargetAngle, _rotateProgress) + _plusAngle + _startPivot.Transform.parent.eulerAngles.z);
        }

        if (_endPivot != null && _endPivot.Transform != null)
        {
            // The end pivot eases from its swing angle back to 0 as _rotateProgress reaches 1.
            _endPivot.Transform.eulerAngles = new Vector3(
                0,
                0, Mathf.Lerp(_endTargetAngle, 0, _rotateProgress) + _plusAngle + _endPivot.Transform.parent.eulerAngles.z);
        }

        // Wraps to [0, 360), then folds into 0–180. For example, 180 → 0, 0 → 180, 90 → 90, and
        // 270 → 90 with _isFlip set.
        float angle = _animationAngle % 360f;
        if (angle < 0) angle += 360f;
        _isFlip = angle > 180;
        if (_isFlip)
        {
            angle -= 180;
        }
        else
        {
            angle = 180 - angle;
        }

        return angle;
    }

    private void OnDestroy()
    {
        // Stops any running tweens from writing to fields after destruction.
        WatchCancellationTokenSource?.Cancel();
    }

    /// <summary>
    /// Flip되지 않음
    /// </summary>
    protected override void Flip()
    {
    }

    /// <summary>
    /// LateUpdate에서 LineRenderer 업데이트
    /// </summary>
    private void LateUpdate()
    {
        // LateUpdate has no isPlaying check, so the neck is also drawn in the editor. Running
        // after Update means it uses this frame's pivot positions.
        if (_neckLineRenderer != null && _neckLineRenderer.enabled && _neckLineRenderer.gameObject.activeInHierarchy)
        {
            UpdateNeckLineRenderer();
        }
    }

    /// <summary>
    /// Reset the watch angle
    /// </summary>
    [ClientRpc]
    public void RpcResetWatch()
    {
        ResetWatch();
    }

    /// <summary>
    /// Reset the watch angle
    /// </summary>
    public override void ResetWatch()
    {
        // Cancels the tweens and sets every angle to 180, which GetLookAngle maps to a look value
        // of 0. It also turns target tracking off, so Update stops following a target until
        // SetWatchCurrentTarget is called again.
        WatchCancellationTokenSource?.Cancel();

        _animationAngle = 180f;
        _currentAnimationAngle = 180f;
        _tweenStartAngle = 180f;
        _tweenEndAngle = 180f;
        TargetAngle = 180;
        _dotweenProgress = 0f;
        _isWatchCurrentTarget = false;

        // 회전 제한 및 flip 상태 초기화
        _watchDir = Vector2.zero;
        curRotate = 0f;
        this.ScaleController.IsFlipped = false;
        isWatchingLeft = false;

        // anchor 초기화
        _startPivot = _pivots[0];
        int animationTransformIndex = isWatchingLeft ? 1 : 0;
        for (int i = 0; i < _animationTransformControls.Count; i++)
        {
            AnimationTransformControl animationTransformControl = _animationTransformControls[i];
            animationTransformControl.CurrentTransformIndex = animationTransformIndex;
            animationTransformControl.ApplyTransform();
        }

        _startTargetAngle = 0f;
        _endTargetAngle = 0f;

        _plusAngle = 0f;

        // Zeroes local rotations, and the GetLookAngle call below then rewrites the start and end
        // pivots with zero swing.
        foreach (var pivot in _pivots)
        {
            if (pivot.Transform == null) continue;
            pivot.Transform.localRotation = Quaternion.identity;
        }

        _bossBase.BossAnimator.Animator.SetFloat(LookAngleHash, 0);

        // With progress 0 and start = end = 180, this sets the animator to 0 again and rotates the
        // pivots consistently.
        float lAngle = GetLookAngle() / 180;
        _bossBase.BossAnimator.Animator.SetFloat(LookAngleHash, lAngle);
    }

    bool _isWatchCurrentTarget = false;

    [ClientRpc]
    public void SetWatchCurrentTarget(bool isWatch = true)
    {
        // Repeated calls with the same value are ignored.
        if (_isWatchCurrentTarget == isWatch) return;

        _isWatchCurrentTarget = isWatch;
        if (isWatch)
        {
            // Turning tracking back on drops any duration left over from ClientSetWatchDir.
            _currentTweenDuration = DefaultTweenDuration;
        }
    }

    /// <summary>
    /// set the watch direction
    /// </summary>
    /// <param name="dir">direction</param>
    public override void ClientSetWatchDir(Vector2 dir, float time, int ease)
    {
        if (NetworkServer.active)
        {
            // Turning tracking off stops the next Update from replacing this direction with the
            // target's direction.
            SetWatchCurrentTarget(false);
        }

        _currentTweenDuration = time > 0 ? time : DefaultTweenDuration;
        dir.y /= YRatio;
        // Same formula as Update. For example, (1, 0) gives −90 and (0, −1) gives −180.
        TargetAngle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f;
    }
}

public class RotateByRatio : MonoBehaviour
{
    [System.Serializable]
    private struct AnimationTransform
    {
        public Vector3 Position;
        public float RotationZ;
        public Vector3 Scale;
    }

    [SerializeField] private float _speed = 10f;
    /// <summary>
    /// Only the first two entries are used, and at least two are needed.
    /// </summary>
    [SerializeField] AnimationTransform[] _transforms = new AnimationTransform[2];
    private float _rotationRatio = 0.5f;

    // Cached values to avoid repeated evaluation
    private Vector3 _targetPosition;
    private float _targetRotationZ;
    private Vector3 _targetScale;
    private float _lerpFactor;

    // Valid transform data flag
    private bool _hasValidTransforms = false;

    public void SetRatio(float ratio)
    {
        _rotationRatio = Mathf.Clamp01(ratio);
    }

    private void Start()
    {
        // Checked once in Start, so ApplyTransform does nothing before Start has run.
        _hasValidTransforms = _transforms != null && _transforms.Length >= 2;
    }

    public void ApplyTransform()
    {
        if (!_hasValidTransforms)
        {
            return;
        }

        // Interpolate between the two transforms based on ratio
        _targetPosition = Vector3.Lerp(
            _transforms[0].Position,
            _transforms[1].Position,
            _rotationRatio
        );

        // LerpAngle blends z the short way round 0/360.
        _targetRotationZ = Mathf.LerpAngle(
            _transforms[0].RotationZ,
            _transforms[1].RotationZ,
            _rotationRatio
        );

        _targetScale = Vector3.Lerp(
            _transforms[0].Scale,
            _transforms[1].Scale,
            _rotationRatio
        );

        // For example, at speed 10 and 60 fps the factor is about 0.17, so each frame closes about
        // 17% of the remaining gap. A frame of 0.1 s or longer snaps straight to the target.
        _lerpFactor = Mathf.Clamp01(_speed * Time.deltaTime);

        // Apply position
        transform.localPosition = Vector3.Lerp(
            transform.localPosition,
            _targetPosition,
            _lerpFactor
        );

        // Apply rotation - preserve X and Y, only change Z
        Vector3 currentRotation = transform.localEulerAngles;
        Vector3 targetRotation = new(
            currentRotation.x,  // Keep current X
            currentRotation.y,  // Keep current Y
            _targetRotationZ    // Apply target Z
        );
        // z is lerped with LerpAngle, so passing through 0/360 takes the short way round, like
        // the target.
        transform.localEulerAngles = new Vector3(
            currentRotation.x,
            currentRotation.y,
            Mathf.LerpAngle(currentRotation.z, targetRotation.z, _lerpFactor)
        );

        // Apply scale
        transform.localScale = Vector3.Lerp(
            transform.localScale,
            _targetScale,
            _lerpFactor
        );
    }

    private void Update()
    {
        // Runs every frame, so a SetRatio change is eased in over the following frames.
        ApplyTransform();
    }
}
