/*
 * Drives a multi-phase lightning attack for the battery boss. Skill strikes the boss's own spot,
 * plays the jump animation and turns off the root collider on clients, then for each of _loopCount
 * rounds re-picks a target and rains strikes around it. Finally it strikes the target's spot,
 * moves the boss there, plays the Down animation and restores the collider. StopSkill is
 * overridden so that every exit through it, including the early returns when no target is found,
 * re-enables the collider.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;

public class BossSkill_JumpStroke : BossSkillHolder
{
    private static readonly int JumpStrokeHash = Animator.StringToHash("JumpStroke");
    private static readonly int DownHash = Animator.StringToHash("Down");

    [SerializeField] private float _jumpDelay = 0.25f;
    [SerializeField] private float _jumpLightningDelay = 1f;
    [SerializeField] private float _jumpLightningScale = 6f;
    [SerializeField] private float _jumpLightningEndDelay = 0.25f;

    [SerializeField] private int _loopCount = 3;
    [SerializeField] private float _loopDelay = 1f;

    [SerializeField] private int _strokeCount = 7;
    [SerializeField] private float _strokeSpawnRange = 5f;
    [SerializeField] private float _strokeSpawnDelay = 0.1f;

    [SerializeField] private float _strokeDelay = 1f;

    private BatteryBoss _batteryBoss;

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        // Init throws unless the boss is a BatteryBoss, since every strike and target lookup goes
        // through it.
        _batteryBoss = bossBase as BatteryBoss ??
                       throw new System.NullReferenceException("BatteryBoss is null. Ensure that the bossBase is of type BatteryBoss.");
    }

    protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        BossWatch.SetWatchDir(Direction);
        await UniTask.WaitForSeconds(_jumpDelay, cancellationToken: cancellationToken);

        // Half of _jumpLightningScale is passed, which is 3 with the default of 6. The landing
        // strike uses the same value.
        _batteryBoss.ShotLightning(transform.position, this, _jumpLightningDelay, _jumpLightningScale / 2f);

        // The two waits around the jump trigger add back up to _jumpLightningDelay plus
        // _jumpLightningEndDelay. With the defaults they are 0.567 and 0.683 seconds, 1.25 in all.
        await UniTask.WaitForSeconds(_jumpLightningDelay - 0.433f, cancellationToken: cancellationToken);

        BossAnimator.SetTrigger(JumpStrokeHash);
        RpcActiveRootCollider(false);
        await UniTask.WaitForSeconds(_jumpLightningEndDelay + 0.433f, cancellationToken: cancellationToken);

        for(int i = 0; i < _loopCount; i++)
        {
            // Target is re-read every round. If none is found, the skill ends through StopSkill,
            // which also restores the collider.
            Target = _batteryBoss.GetTargetEntity();
            if (Target == null)
            {
                StopSkill();
                return;
            }

            Vector3 pos = Target.transform.position;
            _batteryBoss.ShotLightning(pos, this, _strokeDelay);

            await UniTask.WaitForSeconds(_strokeSpawnDelay, cancellationToken: cancellationToken);

            for (int j = 0; j < _strokeCount; j++)
            {
                // Each offset is taken from the target's current position, up to _strokeSpawnRange
                // away. With the defaults, a round is 1 aimed strike plus 7 scattered ones, which
                // gives 24 strikes over 3 rounds and 0.8 seconds of spawn waits per round.
                pos = Target.transform.position + Random.insideUnitSphere * _strokeSpawnRange;
                _batteryBoss.ShotLightning(pos, this, _strokeDelay);

                await UniTask.WaitForSeconds(_strokeSpawnDelay, cancellationToken: cancellationToken);
            }

            // There is no loop delay after the last round; the wait on _strokeDelay below takes
            // its place.
            if(i != _loopCount - 1)
                await UniTask.WaitForSeconds(_loopDelay, cancellationToken: cancellationToken);
        }

        await UniTask.WaitForSeconds(_strokeDelay, cancellationToken: cancellationToken);

        Target = _batteryBoss.GetTargetEntity();
        if (Target == null)
        {
            StopSkill();
            return;
        }

        Vector3 jumpPos = Target.transform.position;
        // The strike below lands on this same stored position, not on wherever the target moves
        // during the jump delay.
        BossMove.MoveToTarget(jumpPos);

        _batteryBoss.ShotLightning(jumpPos, this, _jumpLightningDelay, _jumpLightningScale / 2f);

        await UniTask.WaitForSeconds(_jumpLightningDelay, cancellationToken: cancellationToken);

        BossAnimator.SetTrigger(DownHash);
        // Re-enabled before StopSkill, which sends the same RPC again.
        RpcActiveRootCollider(true);

        StopSkill();
    }

    [ClientRpc]
    private void RpcActiveRootCollider(bool active)
    {
        // If the entity has no root collider, the call does nothing.
        if (CurrentEntity.RootCollider != null)
        {
            CurrentEntity.RootCollider.enabled = active;
        }
    }

    public override void StopSkill()
    {
        base.StopSkill();
        // Runs after the base stop, so a skill stopped at any point does not leave the boss with
        // its collider off.
        RpcActiveRootCollider(true);
    }
}
