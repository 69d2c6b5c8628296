/*
 * Runs the boss's rage jump and smash sequence, with a spin that runs alongside it. Skill lifts
 * the boss by raising OnGroundedChange(false), turns off the root collider on clients and moves
 * toward the world origin. It shows a warning circle, lands with an area hit, then does five short
 * random hops that each end in another hit, and restores the collider and grounded state at the
 * end. SetSkillLength separately starts WaitOnAttack, which spins the watch direction and advances
 * the boss phase. Both paths write the shared Direction field.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;

public class MrFist_Rage : BossSkill_Rage
{
    private static readonly int IdleHash = Animator.StringToHash("Idle");
    [SerializeField]
    private int _rotateCount = 3;
    [SerializeField]
    private float attackRange = 1.5f;
    [SerializeField]
    private List<ParticleSystem> _skillParticles = new List<ParticleSystem>();

    [SerializeField]
    private int _smashCount = 3;

    [SerializeField]
    private string _smashHash = "Smash";

    [SerializeField]
    private float _maxSmashDistance = 5f;

    [SerializeField]
    private float _floorAngle = 60f;

    [SerializeField]
    private float _moveTime = 1.16f;

    private MrFistWatch _mrFistWatch;

    [SerializeField]
    private AnimationCurve _rageAngleCurve;

    /// <summary>
    /// Cosine of _floorAngle, so the default 60 degrees gives 0.5. It is passed to every warning
    /// range and RpcAttackInRange call here to squash the round area vertically.
    /// </summary>
    public float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));

    /// <summary>
    /// Invoked with false when the jump starts, and with true when it ends or stops early because
    /// there is no Target.
    /// </summary>
    public System.Action<bool> OnGroundedChange;

    [SerializeField]
    private GameObject _skillEffectPrefab;
    [SerializeField]
    private float _startDelay = 0.1f;

    [SerializeField]
    private float _moveAndDeleyTime = 0.35f;
    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        // Throws instead of storing null, because WaitOnAttack reads and writes WatchDir on this
        // watch.
        _mrFistWatch = bossWatch as MrFistWatch ?? throw new System.InvalidOperationException("MrFistWatch is null");
    }

    protected override void SetSkillLength(float length,float attackTime, float speedMultiplier)
    {
        // speedMultiplier is not used. The spin is started fire-and-forget, so it runs at the same
        // time as Skill and both change Direction.
        WaitOnAttack(length, attackTime).Forget();
    }

    protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        await base.Skill(cancellationToken);

        // The watch turns toward Direction over a third of the move time, linearly.
        BossWatch.SetWatchDir(Direction, _moveTime / 3, Ease.Linear);

        OnGroundedChange?.Invoke(false);
        await UniTask.Delay((int)(_startDelay * 1000),cancellationToken: cancellationToken);
        // The collider stays off while the boss is airborne. The early return below turns it back
        // on, and so does the last step of the sequence.
        RpcActiveRootCollider(false);


        if (Target == null)
        {
            RpcActiveRootCollider(true);
            OnGroundedChange?.Invoke(true);
            return;
        }
        // The landing spot is the world origin, unless that is farther than _maxSmashDistance. For
        // example, from (8,0) with a limit of 5 the boss lands at (3,0).
        Direction = (Vector2)(Vector3.zero - transform.position).normalized;
        Vector3 pos = Vector3.zero;

        if (Vector2.Distance(pos, transform.position) > _maxSmashDistance)
        {
            pos = transform.position + (Vector3)Direction * _maxSmashDistance;
        }

        BossMove.MoveToTarget(pos, _moveTime, Ease.Linear);
        // The warning lasts _moveTime + _moveAndDeleyTime, which is 1.16 + 0.35 = 1.51 s by
        // default, so it runs out when the landing hit below is applied.
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.CircleMiddle, BossBase.transform.position, pos, _moveTime + _moveAndDeleyTime, attackRange, true, YRatio, false, owner: CurrentEntity);

        await UniTask.WaitForSeconds(_moveTime / 2f, cancellationToken: cancellationToken);
        // The sorting order is raised halfway through the move and set back to 0 after the landing
        // hit.
        BossBase.SetSortingOrder(1);
        await UniTask.WaitForSeconds(_moveTime / 2f, cancellationToken: cancellationToken);

        BossMove.StopMove();
        await UniTask.Delay((int)(_moveAndDeleyTime * 1000), cancellationToken: cancellationToken);
        RpcAttackInRange(attackRange, default, YRatio, true);
        
        SpawnSkillEffect1();
        PlaySmashSound();
        BossBase.SetSortingOrder(0);

        // Each follow-up smash takes move + wait seconds, for example 0.25 + 0.083 = 0.333 s.
        // RpcRage fires between the second and third smash.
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
        SoundManager.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Fist_Stomp,
            Position = BossBase.transform.position,
            Volume = 0.7f,
            MinDistance = 3f
        });
    }
    private async UniTask Smmmmaaaaaasssssshhhhh(float move, float wait, System.Threading.CancellationToken cancellationToken)
    {
        // Random.insideUnitCircle picks the next landing point within one unit of the current
        // position. The warning covers the whole hop plus wait, and the hit comes when it ends.
        Vector2 pos = (Vector2)BossBase.transform.position + Random.insideUnitCircle;
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.CircleMiddle, BossBase.transform.position, pos, move + wait, attackRange, true, YRatio, false, owner: CurrentEntity);


        BossMove.MoveToTarget(pos, move, Ease.Linear);

        await UniTask.WaitForSeconds(move + wait, cancellationToken: cancellationToken);

        RpcAttackInRange(attackRange, default, YRatio, true);
        SpawnSkillEffect1();
        PlaySmashSound();
    }

    private async UniTask WaitOnAttack(float length, float attackTime)
    {
        Direction = _mrFistWatch.WatchDir;
        float startTime = Time.time;
        // The spin starts from the watch's current facing. On each frame, t = elapsed / length
        // runs from 0 to 1, and angle = start + curve(t) * 360 * _rotateCount. A curve that ends
        // at 1 adds 1080 degrees with the default of 3, which is three full turns.
        float startAngle = Mathf.Atan2(Direction.y, Direction.x) * Mathf.Rad2Deg;
        while (Time.time - startTime < length)
        {
            // Stops quietly if the skill's token source has been cleared. Otherwise Yield ends the
            // loop through cancellation of that token.
            if (SkillCancellationTokenSource == null)
                return;

            await UniTask.Yield(SkillCancellationTokenSource.Token);

            float time = (Time.time - startTime) / length;
            float angle = startAngle + _rageAngleCurve.Evaluate(time) * 360 * _rotateCount;
            Direction = (Vector2)(Quaternion.Euler(0, 0, angle) * Vector2.right);
            _mrFistWatch.SetWatchDir(Direction);
            // Once attackTime has passed while the boss is still in SkillTargetPhase, the rage
            // sprites are turned on and the phase goes up by one. On later frames this runs again
            // only if the phase still equals SkillTargetPhase.
            if (Time.time - startTime > attackTime && BossBase.CurrentPhase == SkillTargetPhase)
            {

                foreach (var spriteRenderer in _rageSpriteRenderers)
                {
                    spriteRenderer.SetActive(true);
                }
                BossBase.SetPhase(BossBase.CurrentPhase + 1);
            }
        }
    }
    [ClientRpc]
    private void RpcActiveRootCollider(bool active)
    {
        if (CurrentEntity.RootCollider != null)
            CurrentEntity.RootCollider.enabled = active;
    }

    [ClientRpc]
    private void SpawnSkillEffect1()
    {
        // Shakes the camera, spawns the effect prefab if one is set and plays every listed
        // particle system, on each client.
        MonoSingleton<ShakeCamera>.Instance.GoShake(2.5f, 0.5f);
        if (_skillEffectPrefab != null)
            NetworkSingleton<EffectManager>.Instance.CreateEffect(_skillEffectPrefab, BossBase.transform.position);

        foreach (var particle in _skillParticles)
        {
            particle.Play();
        }



    }


}
