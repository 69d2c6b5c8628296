/*
 * Boss skill that fires several volleys of lightning strikes in a straight line from the boss
 * toward a target, re-aiming before each volley. Each volley aims at the current target, leading
 * players by their predicted position. It then places strikes one after another along that line
 * and waits for them to resolve.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using Lod;
using UnityEngine;

public class BossSkill_StraightStroke : BossSkillHolder
{
    [SerializeField] private int _strokeCount = 5;
    [SerializeField] private float _strokeSpawnDist = 2.5f;
    [SerializeField] private float _strokeSpawnDelay = 0.2f;
    [SerializeField] private float _strokeDelay = 0.5f;
    [SerializeField] private int _loopCount = 3;

    private static readonly int StraightStrokeHash = Animator.StringToHash("StraightStroke");

    private BatteryBoss _batteryBoss;

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        // Init fails at once if the boss is not a BatteryBoss, so Skill can use _batteryBoss
        // without checks.
        _batteryBoss = bossBase as BatteryBoss ?? throw new System.NullReferenceException("BatteryBoss is null. Ensure that the bossBase is of type BatteryBoss.");
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        Target = _batteryBoss.GetTargetEntity();
        if (Target == null)
        {
            StopSkill();
            return;
        }
        Direction = (Target.transform.position - transform.position).normalized;
        for (int i = 0; i < _loopCount; i++)
        {
            BossAnimator.SetTrigger(StraightStrokeHash);
            // Players are led by the spawn delay plus the strike delay; with the defaults that is
            // 0.2 + 0.5 = 0.7 seconds ahead.
            var totalTime = _strokeSpawnDelay + _strokeDelay;
            // Each volley re-reads the target from the boss's SearchTarget and ends the skill if
            // the target is gone.
            Target = GetTargetEntity();
            if (Target == null)
            {
                StopSkill();
                return;
            }

            var targetPos = Target.transform.position;
            
            if (Target is Player player)
            {
                // Convert the position of the target to the future position
                targetPos = player.GetFuturePosition(totalTime);
            }
            
            Direction = (targetPos - transform.position).normalized;
            BossWatch.SetWatchDir(Direction);
            
            for (var index = 0; index < _strokeCount; index++)
            {
                // Strikes step outward by _strokeSpawnDist, measured in 2D: with 2.5 and 5 strikes
                // they land 2.5, 5, 7.5, 10 and 12.5 units away.
                var position = (Vector2)transform.position + Direction * _strokeSpawnDist * (index + 1);
                _batteryBoss.ShotLightning(position, this, _strokeDelay); // Shot Lightning
                await UniTask.WaitForSeconds(_strokeSpawnDelay, false, PlayerLoopTiming.Update, cancellationToken);
            }

            // With the defaults, each volley takes 5 × 0.2 + 0.5 = 1.5 seconds, so three volleys
            // take about 4.5 seconds.
            await UniTask.WaitForSeconds(_strokeDelay, false, PlayerLoopTiming.Update, cancellationToken);
        }
        
        StopSkill();
    }

    private Entity GetTargetEntity()
    {
        return BossBase.SearchTarget.TargetEntity;
    }
}
