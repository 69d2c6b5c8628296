/*
 * Runs a fist boss's rage skill on the server and mirrors its visuals and sounds to clients
 * through ClientRpc methods. Skill hops the fist toward the world origin, no farther than
 * _maxSmashDistance, behind warning circles, then lands one smash followed by five short random
 * smashes, each a bottom attack within attackRange. SetSkillLength separately starts two timers:
 * one spins the watch direction along _rageAngleCurve, and both advance the boss phase once the
 * attack time has passed. Init must run first, because it requires the watch to be a MrFistWatch.
 */
using System;
using System.Collections.Generic;
using ControllableSkill;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;
using UnityEngine.Events;

public class ControllableRage : ControllableSkillHolder
{
    private static readonly int RageHash = Animator.StringToHash("Rage");
    [SerializeField]
    public UnityEvent onRage = new();
    [SerializeField]
    protected List<GameObject> _rageSpriteRenderers = new List<GameObject>();
    [SerializeField]
    private int _rotateCount = 3;
    private static readonly int IdleHash = Animator.StringToHash("Idle");

    private MrFistWatch _mrFistWatch;

    [SerializeField] private AnimationCurve _rageAngleCurve;
    [SerializeField] private float attackRange = 1.5f;
    [SerializeField] private List<ParticleSystem> _skillParticles = new();
    
    public Action<bool> OnGroundedChange;
    [SerializeField] private int _smashCount = 3;
    [SerializeField] private string _smashHash = "Smash";
    [SerializeField] private float _maxSmashDistance = 5f;
    /// <summary>
    /// The skill is offered only while the boss reports it can rage.
    /// </summary>
    public override bool IsAttackable => BossBase.IsRageAble;
    [SerializeField] private GameObject _skillEffectPrefab;
    [SerializeField] private float _startDelay;
    [SerializeField] private float _floorAngle = 60;
    [HideInInspector]public BossMadController BossMadController;
    [SerializeField] float _moveTime = 1.16f;
    [SerializeField] private float _moveAndDeleyTime;
    [ClientRpc]
    private void RpcOnAttackEnd()
    {
        onRage.Invoke();
    }

    /// <summary>
    /// After the base stop, the boss's calculation center is reset to the current entity's center.
    /// </summary>
    public override void StopSkill()
    {
        base.StopSkill();
        BossBase.CalculateCenter = BossBase.CurrentEntity.Center;
    }
    /// <summary>
    /// Clients are notified through onRage before StopSkill runs.
    /// </summary>
    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        RpcOnAttackEnd();
        StopSkill();
    }
    
    /// <summary>
    /// Returns without effect when SkillCancellationTokenSource is null. Cancelling that token ends
    /// the wait before the rage visuals or the phase change happen.
    /// </summary>
    public virtual async UniTask WaitOnAttack(float attackTime)
    {
        if (SkillCancellationTokenSource == null)
            return;

        await UniTask.WaitForSeconds(attackTime, cancellationToken: SkillCancellationTokenSource.Token);
        RpcRage();
        // The phase advances only while it still equals SkillTargetPhase, so a second caller that
        // arrives after the change does nothing.
        if (BossBase.CurrentPhase == SkillTargetPhase)
            BossBase.SetPhase(BossBase.CurrentPhase+1);
    }

    [ClientRpc]
    public void RpcRage()
    {
        foreach (var rageSpriteRenderer in _rageSpriteRenderers)
        {
            rageSpriteRenderer.SetActive(true);
        }

        Util.ForEach<SpriteEffectFade>(BossBase.GetComponentsInChildren<SpriteEffectFade>(),
            x => x.FadeIn());
        
        BossMadController?.ChangeMode(BossMadController.BossMadState.Mad);
    }

    public void OnSpawned()
    {
        foreach (var rageSpriteRenderer in _rageSpriteRenderers)
        {
            rageSpriteRenderer.SetActive(false);
        }
    }
    public void OnDespawned()
    {
        foreach (var rageSpriteRenderer in _rageSpriteRenderers)
        {
            rageSpriteRenderer.SetActive(false);
        }
        
        BossMadController?.ResetMaterial();
    }

    /// <summary>
    /// Vertical squash used for attack and warning ranges. With the default 60 degrees this gives
    /// cos 60° = 0.5, so the circles are half as tall as they are wide.
    /// </summary>
    public float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));
    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        // The spinning overload of WaitOnAttack reads and writes MrFistWatch directly, so any
        // other watch type is rejected here.
        _mrFistWatch = bossWatch as MrFistWatch;
        if (_mrFistWatch == null)
            throw new InvalidOperationException("MrFistWatch is null");
        BossMadController = bossBase.GetComponent<BossMadController>();
    }

    /// <summary>
    /// Both overloads run concurrently and are not awaited. speedMultiplier is not passed on.
    /// </summary>
    protected override void SetSkillLength(float length, float attackTime, float speedMultiplier)
    {
        WaitOnAttack(length, attackTime).Forget();
        WaitOnAttack(attackTime).Forget();
    }
    protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        BossAnimator.SetTrigger(RageHash);
        await base.Skill(cancellationToken);
        // A third of _moveTime, about 0.39 s with the default 1.16, is passed with the current
        // Direction.
        BossWatch.SetWatchDir(Direction,_moveTime/3);
        OnGroundedChange?.Invoke(false);
        // Seconds are converted to whole milliseconds by truncation, so 0.5 becomes 500 ms.
        await UniTask.Delay((int)(_startDelay * 1000), cancellationToken: cancellationToken);
        // The root collider stays off while the fist is airborne. It is re-enabled before the
        // early return and again at the end.
        RpcActiveRootCollider(false);
        if (Target == null)
        {
            RpcActiveRootCollider(true);
            OnGroundedChange?.Invoke(true);
            return;
        }
        // The landing point aims at the world origin. For example, a fist at (8,0) is 8 away,
        // which is more than 5, so center becomes (8,0) + (-1,0) * 5 = (3,0).
        Vector3 center = Vector3.zero;
        Direction = (center - transform.position).normalized;
        if (Vector2.Distance(center, transform.position) > _maxSmashDistance)
        {
            center = transform.position + (Vector3)Direction * _maxSmashDistance;
        }
        BossMove.MoveToTarget(center, _moveTime, Ease.Linear);
        
        // The warning lasts for the flight plus the landing delay, so it disappears as the first
        // smash hits.
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.CircleMiddle, BossBase.transform.position,center, _moveTime + _moveAndDeleyTime, attackRange, true, YRatio, false,0, CurrentEntity);

        await UniTask.WaitForSeconds(_moveTime/2, cancellationToken: cancellationToken);
        // Raised halfway through the flight and reset to 0 after landing.
        BossBase.SetSortingOrder(1);
        await UniTask.WaitForSeconds(_moveTime/2, cancellationToken: cancellationToken);

        BossMove.StopMove();
        await UniTask.Delay((int)(_moveAndDeleyTime * 1000), cancellationToken: cancellationToken);
        RpcAttackInRange(attackRange, yRatio:YRatio, isBottomAttack: true);    
        SpawnSkillEffect1();
        PlaySmashSound();
        BossBase.SetSortingOrder(0);
        // Each call moves and waits 0.083 s. RpcRage fires after the second call.
        await Smmmmaaaaaasssssshhhhh(0.25f, 0.083f, cancellationToken);
        await Smmmmaaaaaasssssshhhhh(0.333f, 0.083f, cancellationToken);
        RpcRage();
        await Smmmmaaaaaasssssshhhhh(0.283f, 0.083f, cancellationToken);
        await Smmmmaaaaaasssssshhhhh(0.316f, 0.083f, cancellationToken);
        await Smmmmaaaaaasssssshhhhh(0.35f, 0.083f, cancellationToken);
        
        RpcActiveRootCollider(true);
        OnGroundedChange?.Invoke(true);
    }
    


    [ClientRpc]
    private void PlaySmashSound()
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Fist_Stomp,
            Position = BossBase.transform.position,
            Volume = 0.7f,
            MinDistance = 3
        });
    }

    async UniTask Smmmmaaaaaasssssshhhhh(float move, float wait, System.Threading.CancellationToken cancellationToken)
    {
        // The target lies within a radius of 1 around the current position, measured in XY.
        Vector2 pos = (Vector2)BossBase.transform.position + UnityEngine.Random.insideUnitCircle;
        // The warning's duration equals the move plus the wait, so it ends exactly when the attack
        // lands.
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.CircleMiddle,BossBase.transform.position, pos,move + wait, attackRange, true, YRatio, false, 0, CurrentEntity);
        BossMove.MoveToTarget(pos, move, Ease.Linear);
        await UniTask.WaitForSeconds(move+wait, cancellationToken: cancellationToken);
       
        RpcAttackInRange(attackRange, yRatio: YRatio, isBottomAttack: true);    
        SpawnSkillEffect1();
        PlaySmashSound();
    }

    /// <summary>
    /// Spins the watch for length seconds, starting from its current angle.
    /// </summary>
    private async UniTask WaitOnAttack(float length, float attackTime) 
    {
        Direction = _mrFistWatch.WatchDir;
        var startTime = Time.time;
        var startAngle = Mathf.Atan2(Direction.y, Direction.x) * Mathf.Rad2Deg;
        
        while (Time.time - startTime < length)
        {
            if (SkillCancellationTokenSource == null)
                return;
            
            await UniTask.Yield(SkillCancellationTokenSource.Token);
            var normalizedTime = (Time.time - startTime) / length;
            // For example, with _rotateCount 3 and a curve value of 0.5, the angle is startAngle +
            // 540 degrees, one and a half turns past the start.
            var angle = startAngle + _rageAngleCurve.Evaluate(normalizedTime) * 360 * _rotateCount;
            Direction = (Quaternion.Euler(0, 0, angle) * Vector3.right);
            _mrFistWatch.SetWatchDir(Direction);
            // Once attackTime has elapsed in the target phase, the rage objects are shown and the
            // phase advances. The phase check then fails, so this block runs at most once.
            if (Time.time - startTime > attackTime && BossBase.CurrentPhase == SkillTargetPhase)
            {
                foreach (var rageSpriteRenderer in _rageSpriteRenderers)
                {
                    rageSpriteRenderer.SetActive(true);
                }

                BossBase.SetPhase(BossBase.CurrentPhase+1);
            }
        }
    }
    [ClientRpc]
    private void RpcActiveRootCollider(bool active)
    {
        // Entities without a root collider are skipped.
        if (CurrentEntity.RootCollider != null)
        {
            CurrentEntity.RootCollider.enabled = active;
        }
    }
    [ClientRpc]
    private void SpawnSkillEffect1()
    {
        // Shake, effect and particles play locally on each client on every smash.
        MonoSingleton<ShakeCamera>.Instance.GoShake(2.5f,0.5f);
        if (_skillEffectPrefab != null)
        {
            NetworkSingleton<EffectManager>.Instance.CreateEffect(_skillEffectPrefab,BossBase.transform.position);
        }
        foreach (var particle in _skillParticles)
        {
            particle.Play();
        }
    }
}
