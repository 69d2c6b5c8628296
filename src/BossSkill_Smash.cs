/*
 * Runs the jump in timed steps. It turns and triggers the animation, reports leaving the ground
 * and waits _startDelay. It then shows a landing warning, tweens to the landing over _moveTime and
 * pauses MoveAndDelayTime. Last it slams, shakes, plays the sound and rests StopTime before
 * StopSkill. OnSmash is the overridable hit, and the two ClientRpc methods play the landing effect
 * and sound on every client.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;

/// <summary>
/// Leaps at the target, at most _maxSmashDistance away, and slams down on landing, hitting an
/// ellipse on the tilted floor. OnGroundedChange reports leaving the ground and landing again.
/// </summary>
public class BossSkill_Smash : BossSkillHolder
{
    [SerializeField] protected string _smashHash = "Smash";
    [SerializeField] protected float _startDelay;
    [SerializeField] private float _moveTime = 1.16f;
    [SerializeField] protected float MoveAndDelayTime = 0.2f;
    [SerializeField] protected float StopTime = 0.5f;
    [SerializeField] private float _attackRange = 1.5f;
    [SerializeField] private float _maxSmashDistance = 5f;
    [SerializeField] private float _floorAngle = 60f;
    [SerializeField] private GameObject _skillEffectPrefab;
    [SerializeField] private SoundEnum _smashSound = SoundEnum.Fist_Stomp;

    protected int SmashHash;
    public Action<bool> OnGroundedChange;

    /// <summary>
    /// Height-to-width ratio of the hit ellipse; at the default 60 degrees it is cos 60 = 0.5.
    /// </summary>
    public float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        SmashHash = Animator.StringToHash(_smashHash);
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        if (Target == null)
        {
            StopSkill();
            return;
        }
        Vector3 landing = Target.transform.position;
        // Example: a target 8 units away with _maxSmashDistance 5 gives a landing 5 units along
        // Direction.
        Direction = (landing - BossBase.transform.position).normalized;
        if (Vector2.Distance(landing, BossBase.transform.position) > _maxSmashDistance)
        {
            landing = BossBase.transform.position + (Vector3)Direction * _maxSmashDistance;
        }

        BossWatch.SetWatchDir(Direction, _moveTime / 3, ease: Ease.Linear);
        BossAnimator.SetTrigger(SmashHash);
        OnGroundedChange?.Invoke(false);
        await UniTask.Delay((int)(_startDelay * 1000), cancellationToken: cancellationToken);

        // The warning lasts _moveTime + MoveAndDelayTime, the time from takeoff until OnSmash
        // hits.
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.CircleMiddle, BossBase.transform.position,
            landing, _moveTime + MoveAndDelayTime, _attackRange, true, YRatio, false, 0, CurrentEntity);
        BossMove.MoveToTarget(landing, _moveTime, Ease.Linear);
        // The leap is split into two halves so the drawing order can change midway.
        await UniTask.WaitForSeconds(_moveTime / 2, cancellationToken: cancellationToken);
        // Drawn above the others from the top of the leap until it lands.
        BossBase.SetSortingOrder(1);
        await UniTask.WaitForSeconds(_moveTime / 2, cancellationToken: cancellationToken);
        BossMove.StopMove();
        await UniTask.Delay((int)(MoveAndDelayTime * 1000), cancellationToken: cancellationToken);

        OnSmash();
        SpawnSkillEffect1();
        PlaySmashSound();
        BossBase.SetSortingOrder(0);
        await UniTask.WaitForSeconds(StopTime, cancellationToken: cancellationToken);
        StopSkill();
    }

    /// <summary>
    /// The landing: the slam hits around the boss and it is on the ground again.
    /// </summary>
    protected virtual void OnSmash()
    {
        // Passes YRatio so the hit area is squashed like the warning ellipse.
        RpcAttackInRange(_attackRange, default, YRatio, true);
        OnGroundedChange?.Invoke(true);
    }

    public override void StopSkill()
    {
        base.StopSkill();
        // Resetting here too means a StopSkill during the leap, after the order was raised, still
        // leaves it at 0.
        BossBase.SetSortingOrder(0);
    }

    /// <summary>
    /// Runs on every client: it shakes that client's camera and spawns the optional landing effect
    /// at the boss.
    /// </summary>
    [ClientRpc]
    protected void SpawnSkillEffect1()
    {
        MonoSingleton<ShakeCamera>.Instance.GoShake(2.5f, 0.5f);
        if (_skillEffectPrefab != null)
        {
            NetworkSingleton<EffectManager>.Instance.CreateEffect(_skillEffectPrefab, BossBase.transform.position);
        }
    }

    [ClientRpc]
    protected void PlaySmashSound()
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
        {
            SoundEnum = _smashSound,
            Position = BossBase.transform.position,
            Volume = 0.7f,
            MinDistance = 3f
        });
    }
}
