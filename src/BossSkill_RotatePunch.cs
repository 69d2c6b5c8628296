/*
 * Punch attack aimed at the current target, with effects, sounds and camera shake played on
 * clients through ClientRpc methods. Skill takes the direction to the target and converts it to an
 * angle from straight down on the tilted floor. It then sets the animator angle and attack
 * trigger. When the animation length is set, WaitOnAttack waits until the hit time, plays the
 * punch sound and runs AttackTransformInRange. AttackTransformInRange hits each entity near the
 * chosen fist at most once per swing, until the punch end frame passes. Angles under 90 degrees
 * select the left fist and effects; other angles select the right.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;

public class BossSkill_RotatePunch : BossSkillHolder
{
    protected static readonly int AttackHash = Animator.StringToHash("Attack");
    protected static readonly int AttackAngleHash = Animator.StringToHash("AttackAngle");
    protected static readonly int IsStrongPunchHash = Animator.StringToHash("IsStrongPunch");
    
    [SerializeField] protected Transform _rightPunchTransform;
    [SerializeField] protected Transform _leftPunchTransform;
    [SerializeField] protected ParticleSystem _rightPangEffect;
    [SerializeField] protected ParticleSystem _leftPangEffect;
    [SerializeField] protected float _punchAttackScale2 = 4f;
    [SerializeField] protected int _punchEndFrame = 25;
    [SerializeField] protected float _floorAngle = 45f;
    /// <summary>
    /// Set in Skill and read later to pick the left or right fist, effect and sound.
    /// </summary>
    protected float _angle;
    protected  float YRatio => Mathf.Cos(_floorAngle * Mathf.Deg2Rad);
    /// <summary>
    /// A SkillRangeField of -1 means the data's attack range is used. Either way the range is
    /// scaled by GoodgoodMagnitude, shrinking it toward YRatio for targets above or below.
    /// </summary>
    public override float SkillRange => SkillRangeField == -1f ? (Data.AttackRange * GoodgoodMagnitude)  : (SkillRangeField*GoodgoodMagnitude);
    public float GoodgoodMagnitude
    {
        get
        {
            if (BossBase.SearchTarget.TargetEntity == null)
            {
                return 1f;
            }
            
            Vector3 dir = BossBase.SearchTarget.TargetEntity.transform.position - BossBase.CurrentEntity.Center.position;
            dir.z = 0f;
            dir.Normalize();
            dir.y *= YRatio;
            
            return dir.magnitude;
        }
    }
    public override void StopSkill()
    {
        base.StopSkill();
    }
    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        StopSkill();
    }
    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        bossBase.CalculateCenter = bossBase.CurrentEntity.Center;
    }

    protected override void SetSkillLength(float length, float attackTime, float speedMultiplier)
    {
        base.SetSkillLength(length, attackTime, speedMultiplier);
        
        // Runs unawaited; its waits observe the skill's cancellation token.
        WaitOnAttack(length, attackTime, speedMultiplier).Forget();
    }

    private void OnDrawGizmos()
    {

        if (this.BossBase == null && Application.isEditor)
        {
            this.BossBase = GetComponentInParent<BossBase>();
        }

        Gizmos.color = Color.red;
        GizmosExtensions.DrawWireArc2(BossBase.CurrentEntity.CenterPos, new Vector3(-1, 0, 0), 180f, SkillScaleField, 8, YRatio);
    }
    protected virtual async UniTask WaitOnAttack(float length, float attackTime, float speedMultiplier)
    {
        await UniTask.WaitForSeconds(attackTime,false,PlayerLoopTiming.Update,SkillCancellationTokenSource.Token);
        bool isLeft = _angle < 90f;
        RpcPlayPunchSound(isLeft);
        // Converts the punch end frame at 60 frames per second, adjusted for animation speed, into
        // seconds; what remains after attackTime is the hit window. For example, frame 25 at speed
        // 1 gives about 0.417 s, and with attackTime 0.3 the window is about 0.117 s.
        float attackEndTime = (1f/60f) * _punchEndFrame/speedMultiplier;
        attackEndTime -= attackTime;
        AttackTransformInRange(attackEndTime).Forget();
        RpcShakeCamera();
    }

    [ClientRpc]
    protected void RpcShakeCamera()
    {
        ShakeCamera.Instance.GoShake(2, 0.5f);
    }
    [ClientRpc]
    public void RpcPangParticlePlay()
    {
        _leftPangEffect.Play();
        _rightPangEffect.Play();
    }
    protected virtual async UniTask AttackTransformInRange(float attackEndTime)
    {
        // Cleared at the start of each swing, so an entity can be hit once per punch and again by
        // a later one.
        AttackedEntity.Clear();
        float attackStartTime = Time.time;
        // The side and the hit sound position are fixed when the swing starts.
        ParticleSystem pangParticle = _angle < 90f ? _leftPangEffect : _rightPangEffect;
        while (!SkillCancellationTokenSource.Token.IsCancellationRequested &&
               Time.time - attackStartTime < attackEndTime)
        {
            Transform punchTransform = _angle < 90f ? _leftPunchTransform : _rightPunchTransform;
            // Queries attackable entities around the fist's current position every frame, so the
            // search follows the animated fist.
            List<Entity> entities = EntityManager.GetAttackTargetsInRange(Data.SkillAttackableType, _punchAttackScale2,punchTransform.position,0.64f);
            foreach (Entity entity in entities)
            {
                if (AttackedEntity.Contains(entity))
                {
                    continue;
                }

                AttackedEntity.Add(entity);
                AttackTarget(entity,Vector2.zero);
              
                RpcPlayPangParticle(_angle < 90f);
                RpcPlayPunchHitSound(pangParticle.transform.position);
            }

            await UniTask.Yield(SkillCancellationTokenSource.Token);
        }
    }
    [ClientRpc]
    protected void RpcPlayPangParticle(bool isLeft)
    {
        if (isLeft)
        {
            _leftPangEffect.Play();
            return;
        }
        _rightPangEffect.Play();
    }
    [ClientRpc]
    protected virtual void SetIsStrongPunch(float angle)
    {
        // The base punch always clears the strong-punch flag; the strong variant overrides this to
        // set it.
        BossAnimator.SetBool(IsStrongPunchHash, false);
    }

    protected override UniTask Skill(CancellationToken cancellationToken)
    {
        if (BossBase.SearchTarget.TargetEntity == null)
        {
            StopSkill();
            return UniTask.CompletedTask;
        }
        Direction = (Vector2)(BossBase.SearchTarget.TargetEntity.Center.position - BossBase.CurrentEntity.Center.position).normalized;
        // Dividing y by YRatio undoes the floor squash. Vector2.Angle is unsigned, so a target
        // straight below gives 0, one level to either side gives 90, and one straight above gives
        // 180.
        _angle = Vector2.Angle(Vector2.down, new Vector2(Direction.x, Direction.y/YRatio));
        BossWatch.SetWatchDir(Direction,0);
        BossAnimator.SetFloat(AttackAngleHash,_angle);
        SetIsStrongPunch(_angle);
        BossAnimator.SetTrigger(AttackHash);
        return UniTask.CompletedTask;
    }
    
    private SoundEnum GetRandomPunchHitSound()
    {
        // The integer Random.Range excludes its upper bound, so the index is 0 to 3 and the
        // default arm is not reached.
        int index = UnityEngine.Random.Range(0, 4);
        
        return index switch
        {
            0 => SoundEnum.Rockey_PunchHit1,
            1 => SoundEnum.Rockey_PunchHit2,
            2 => SoundEnum.Rockey_PunchHit3,
            3 => SoundEnum.Rockey_PunchHit4,
            _ => SoundEnum.Rockey_PunchHit1
        };
    }
    [ClientRpc]
    protected void RpcPlayPunchHitSound(Vector3 pos)
    {
        // Each client picks its own random hit sound, so clients may hear different variants.
        SoundManager.Instance.PlaySound(new SoundData()
        {
            SoundEnum = GetRandomPunchHitSound(),
            AudioType = AudioType.SFX,
            Volume = 1f,
            MinDistance = 8f,
            MaxDistance = 16f,
            Position = pos,
            IsRandomPitch = false
        });
    }
    
    [ClientRpc]
    protected void RpcPlayPunchSound(bool isLeft)
    {
        Transform punchTransform = isLeft ? _leftPunchTransform : _rightPunchTransform;
        SoundManager.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Rockey_Punch,
            AudioType = AudioType.SFX,
            Volume = 1f,
            MinDistance = 0.2f,
            MaxDistance = 8f,
            Position = punchTransform.position,
            FollowTarget = punchTransform,
            IsFollowTarget = true,
            IsRandomPitch = false
        });
    }
}
