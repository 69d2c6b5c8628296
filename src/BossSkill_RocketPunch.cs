using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using Unity.Mathematics;
using UnityEngine;

/// <summary>
/// 보스의 로켓 펀치 스킬을 담당합니다.
/// </summary>
public class BossSkill_RocketPunch : BossSkill_RotatePunch
{
    /// <summary>
    /// 강펀치 범위
    /// </summary>
    [SerializeField] private float _strongPunchRange = 3.0f;
    /// <summary>
    /// 강펀치 각도 조절
    /// </summary>
    [SerializeField] private float _strongPunchAngle = 60.0f;

    /// <summary>
    /// 대쉬 거리
    /// </summary>
    [SerializeField] private float _dashDistance = 2.0f;
    /// <summary>
    /// 대쉬 시간
    /// </summary>
    [SerializeField] private float _dashTime = 0.5f;

    /// <summary>
    /// 뒤로 가는 시간
    /// </summary>
    [SerializeField] private float _backStepTime = 0.8f;

    /// <summary>
    /// 뒤로 가는 거리
    /// </summary>
    [SerializeField] private float _backStepDistance = 1.0f;
    
    /// <summary>
    /// 파티클(애니메이션) 지속시간
    /// </summary>
    [SerializeField] private float _particleDuration = 0.6f;
    
    /// <summary>
    /// 주먹이 움직이는 각도 폭
    /// </summary>
    [SerializeField] private float _punchAngleDifference = 15.0f;

    /// <summary>
    /// 양 주먹 대쉬 완료했는지 체크
    /// x: 강주먹인지, y: 왼손인지 우측손인지
    /// </summary>
    private bool2 _hasDashed = new bool2(false, false);

    private static readonly int ChasePunchWalkHash = Animator.StringToHash("ChasePunchWalk");
    private static readonly int ChasePunchWalkSpeedHash = Animator.StringToHash("ChasePunchWalkSpeed");

    [SerializeField] protected ChargeEffectDuration ChargeEffectDuration;

    /// <summary>
    /// 주먹 움직이는 연출 시 각도 차이 중첩시키는 변수
    /// </summary>
    private float _additiveAngle = 0f;

    /// <summary>
    /// 강펀치 페턴 시작 시점에서 타겟의 각도
    /// </summary>
    private float _startAngle;

    // 주먹을 돌리는 연출이 강펀치의 시작 지점 각도에서 어느 정도 차이나는지 측정하기 위한 시작 점
    private Vector2 _startWatchDir;

    /// <summary>
    /// 보스 공격 각도에 따라 왼쪽 이펙트 or 오른쪽 이펙트 출력할 트랜스폼 참조 변수
    /// </summary>
    [SerializeField] Transform _leftEffectTransform;
    /// <summary>
    /// 보스 공격 각도에 따라 왼쪽 이펙트 or 오른쪽 이펙트 출력할 트랜스폼 참조 변수
    /// </summary>
    [SerializeField] Transform _rightEffectTransform;
    
    /// <summary>
    /// 이전 데미지 주입 연계 동작인 강주먹 상태 값 동기화를 위한 RPC 함수
    /// 각 클라이언트들에서 강주먹 충전 이펙트 파티클 출력 전 이펙트 출력하는 위치와 방향을 결정해주는 역할 수행
    /// </summary>
    [ClientRpc]
    protected override void SetIsStrongPunch(float angle)
    {
        this.BossAnimator.SetBool(IsStrongPunchHash, true);
        
        this.ChargeEffectDuration.SetDuration(this._particleDuration, this._particleDuration);
        // The charge effect is parented under the same side that OnAttack picks, using the same
        // below-90 test, and its local pose is then zeroed so it sits on that hand.
        Transform parentTransform = angle < 90.0f ? this._leftEffectTransform : this._rightEffectTransform;
        this.ChargeEffectDuration.transform.SetParent(parentTransform);
        this.ChargeEffectDuration.transform.localPosition = Vector3.zero;
        this.ChargeEffectDuration.transform.localRotation = Quaternion.identity;
    }

    /// <summary>
    /// 강펀치 로직 수행
    /// </summary>
    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        if (this.BossBase.SearchTarget.TargetEntity == null)
        {
            StopSkill();
            return;
        }

        // 패턴이 시작되는 시점의 저장된 각도 저장
        _additiveAngle = 0.0f;

        // 대상 물체와의 방향, 각도 구하기
        Direction = (this.BossBase.SearchTarget.TargetEntity.Center.position - this.BossBase.CurrentEntity.Center.position)
            .normalized;
        // _angle is unsigned, 0 to 180 degrees from straight down, measured after undoing the
        // vertical squash by dividing y by YRatio; below 90 means the target lies in the lower
        // half.
        _angle = Vector2.Angle(Vector2.down, new Vector2(Direction.x, Direction.y / YRatio));

        // The signed angle is kept as the base that the fist sweep adds to, so left and right
        // targets are told apart by sign.
        _startAngle = GetSignedPunchAngle(Direction);
        this.BossWatch.SetWatchDir(Direction, 0.0f, Ease.Linear);
        _startWatchDir = Direction;
        
        // The back step scales with the ratio of current to base attack speed; for example 0.8 s
        // at a ratio of 1.5 lasts 1.2 s.
        float backStepTime = _backStepTime * (CurrentEntity.Stat.AttackSpeed.Value / CurrentEntity.Stat.AttackSpeed.BaseValue);
        this.BossMove.MoveToTarget((Vector2)this.BossBase.transform.position - Direction * _backStepDistance, backStepTime, Ease.OutQuad);
        
        BossAnimator.SetFloat(AttackAngleHash, _angle);
        // The chosen side follows the same below-90 rule used in OnAttack and in the punch sound,
        // so the charge effect, the fist and the sound stay on one hand.
        SetIsStrongPunch(_angle);
        // This is reset before the trigger fires, so the first WaitOnAttack of each cast measures
        // the sweep direction afresh.
        _hasDashed = new bool2(false, false);
        BossAnimator.SetTrigger(AttackHash);
    }

    /// <summary>
    /// 두 주먹이 날아가는 이펙트 수행
    /// 트리거 애니메이션 타이밍에 날아가도록 적용해놓음
    /// </summary>
    public override void OnAttack()
    {
        base.OnAttack();

        // 주먹에 따른 각도 값 반환
        Transform punchTransform =
            (BossAnimator.GetFloat(AttackAngleHash) < 90.0f ? _leftPunchTransform : _rightPunchTransform);
        
        // 주먹을 날림
        BoxerPunchBullet bullet = NetworkSingleton<BulletManager>.Instance.CreateBullet(punchTransform.position,
            punchTransform.position + (Vector3)Direction, BulletType.BoxerPunchBullet, 50f, 20f, this.GetAttackEvent(default, 1f).Build()) as BoxerPunchBullet;
        // CreateBullet is cast with as, so any other bullet type yields null and is skipped.
        if (bullet != null)
        {
            bullet.SetDirection(punchTransform);
        }
    }
    
    /// <summary>
    /// 플레이어 방향에 따른 각도 각을 반환
    /// </summary>
    private float GetSignedPunchAngle(Vector2 direction)
    {
        float angle = Vector2.Angle(Vector2.down, new Vector2(direction.x, direction.y / YRatio));
        // When x is zero, Mathf.Sign would still give a sign, but this treats near-zero as
        // positive so a target straight below or above reads as a positive angle.
        float sign = Mathf.Approximately(direction.x, 0.0f) ? 1.0f : Mathf.Sign(direction.x);
        return angle * sign;
    }

    /// <summary>
    /// 공격이 완료될 때까지 대기합니다.
    /// </summary>
    /// <returns>비동기 작업</returns>
    protected override async UniTask WaitOnAttack(float length, float attackTime, float speedMultiplier)
    {
        // _punchEndFrame is counted at 60 frames a second and shortened by the speed multiplier;
        // for example 30 frames at a multiplier of 2 gives 0.25 s.
        float attackEndTime = 1.0f / 60.0f * this._punchEndFrame / speedMultiplier;
        if (this.SkillCancellationTokenSource == null || this.SkillCancellationTokenSource.IsCancellationRequested)
        {
            return;
        }
        
        // 강주먹 수행 각도로 넘어가기까지 중간 주먹 움직이는 연출
        if (this.BossBase.SearchTarget.TargetEntity != null)
        {
            // The first call after a cast only records the sweep direction, from the sign of the
            // target's angle change since the start; later calls step the angle by
            // _punchAngleDifference in that direction.
            if (!this._hasDashed.x)
            {
                // 강주먹 대시 각도 값 이후 모션 추가
                Vector3 punchDirection = (this.BossBase.SearchTarget.TargetEntity.Center.position - this.BossBase.CurrentEntity.Center.position).normalized;
                float dashPunchAngle = GetSignedPunchAngle(punchDirection);
                // DeltaAngle wraps the difference into -180 to 180, so a target crossing straight
                // up still gives a short signed difference.
                float diffAngle = Mathf.DeltaAngle(_startAngle, dashPunchAngle);
                
                // 대시 각도 상태 설정 + 각각의 방향에 따른 회전 방향(clockwise) 설정
                _hasDashed = new bool2(true, diffAngle > 0.0f);
            }
            // 해당 방향으로 올바르게 지나감
            else if (this._hasDashed.y)
            {
                // 시계방향으로 설정 
                _additiveAngle += _punchAngleDifference;
                
            }
            else
            {
                // 반시계방향으로 설정
                _additiveAngle -= _punchAngleDifference;
            }
        }
        float angle = this._startAngle + _additiveAngle;
        // This turns the signed angle back into a unit vector where 0 points down; the y value is
        // then stretched by YRatio to return to screen space.
        Vector2 newAngle = new Vector2(Mathf.Sin(angle * Mathf.Deg2Rad), -Mathf.Cos(angle * Mathf.Deg2Rad));

        Direction = (new Vector2(newAngle.x, newAngle.y * YRatio)).normalized;
        _angle = Vector2.Angle(Vector2.down, new Vector2(Direction.x, Direction.y / YRatio));
        
        this.BossWatch.SetWatchDir(Direction, 0.0f, Ease.Linear);
        BossAnimator.SetFloat(AttackAngleHash, _angle);
        
        // 애니메이션 트리거 진행
        this.BossAnimator.Animator.Update(0.0f);
        await UniTask.WaitForSeconds(attackTime, false, PlayerLoopTiming.Update, this.SkillCancellationTokenSource.Token);
        
        // 주먹 효과음 출력 (왼손은 true, 오른손은 false)
        bool isLeft = _angle < 90.0f; 
        this.RpcPlayPunchSound(isLeft);
        
        // The leftover time after the wind-up goes to the hit window; if attackTime is longer than
        // the end time, the value is negative.
        attackEndTime -= attackTime;
        
        AttackTransformInRange(attackEndTime).Forget();
        RpcShakeCamera();
    }

    /// <summary>
    /// 상대에게 다가갑니다.
    /// </summary>
    /// <param name="dashTime">다가가는 시간</param>
    /// <returns>비동기 작업</returns>
    public async UniTask MoveAsync(float dashTime)
    {
        this.BossMove.MoveToTarget((Vector2)this.BossBase.transform.position + Direction * _dashDistance, dashTime, Ease.OutQuad);
        float dashStartTime = Time.time;
        // The dash stops early if the boss moves toward a world edge that is closer than 2 units,
        // so it never pushes into the bound.
        while (dashStartTime + dashTime > Time.time)
        {
            Vector2 closestPoint = WorldBound.FindClosestEdgePoint(this.CurrentEntity.CenterPos);
            Vector2 dir = closestPoint - (Vector2)this.BossBase.transform.position;
            float dot = Vector2.Dot(Direction, dir.normalized);
            
            if (dot > 0.0f && Vector2.Distance(CurrentEntity.CenterPos, closestPoint) < 2.0f)
            {
                this.BossMove.StopMove();
                this.RpcShakeCamera();
                break;
            }
            // The method returns on cancel without stopping the move tween started above.
            if (this.SkillCancellationTokenSource == null || this.SkillCancellationTokenSource.IsCancellationRequested)
            {
                return;
            }
            await UniTask.Yield(this.SkillCancellationTokenSource.Token);
        }
    }

    /// <summary>
    /// 데미지 처리를 합니다.
    /// </summary>
    public override void OnAttack2()
    {
        base.OnAttack2();
    }
}
