/*
 * Drives an enemy that targets monsters near players or, failing that, a player. One loop
 * retargets every half second; another attacks when the target is close enough, then retargets
 * after each attack finishes. Both loops wait until the entity is alive and stop on cancellation
 * or death.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

public class TeamKickEnemy : Enemy
{
    protected override void Awake()
    {
        base.Awake();
    }

    protected override async UniTask FindTargetLoop(CancellationToken cancellationToken)
    {
        await UniTask.WaitUntil(() => !LivingEntity.IsDead,
            PlayerLoopTiming.Update, cancellationToken);
        while (!cancellationToken.IsCancellationRequested && !LivingEntity.IsDead)
        {
            SetNiceTarget();
            await UniTask.Delay(TimeSpan.FromSeconds(0.5f), DelayType.DeltaTime, PlayerLoopTiming.Update,
                cancellationToken);
        }
    }

    private void SetNiceTarget()
    {
        // Close players are used only to measure distances and as the fallback target; monsters
        // come from the entity's own attack targets.
        var players = EntityManager.Instance.GetCloseTargets(LivingEntity, EntityType.Player);
        var monsters = EntityManager.Instance.GetCloseTargets(LivingEntity, LivingEntity.AttackTargets);
        foreach (var monster in monsters)
        {
            // Only entries carrying the Monster flag are considered.
            if ((monster.EntityType & EntityType.Monster) == 0) continue;

            var closestDistance = float.MaxValue;
            foreach (var playerScript in players)
            {
                var distance = Vector2.Distance(monster.transform.position, playerScript.transform.position);
                if (distance < closestDistance) closestDistance = distance;
            }

            // A monster is chosen only if its nearest player is strictly between 3 and 16 units
            // away. With no close players, the distance stays at float.MaxValue and the monster is
            // skipped.
            if (!(closestDistance > 3f) || !(closestDistance < 16f)) continue;
            // The first monster in the returned order that qualifies wins.
            SearchTarget.SetTarget(monster);
            return;
        }

        if (players.Length == 0) return;
        // The fallback is the first close player, set with false as the second argument.
        SearchTarget.SetTarget(players[0], false);
    }

    protected override async UniTask AttackLoop(CancellationToken cancellationToken)
    {
        await UniTask.WaitUntil(() => !LivingEntity.IsDead,
            PlayerLoopTiming.Update, cancellationToken);
        while (!cancellationToken.IsCancellationRequested && !LivingEntity.IsDead)
        {
            await UniTask.Yield();
            if (Attack.Status != AttackStatus.Idle) continue;
            if (SearchTarget.TargetEntity == null) continue;

            var player = SearchTarget.Search(EntityType.Player);
            // Without a player, the vector runs from the target toward (0, 0, 1) instead.
            var randomDirection = (
                player == null ? new Vector3(0, 0, 1) : player.transform.position
                ) - SearchTarget.TargetEntity.transform.position;
            randomDirection.Normalize();
            // This measures to a point 0.3 units behind the target, on the side away from the
            // player, using 2D distance. The attack proceeds only if that point is within
            // ChaseRange.
            if (Vector2.Distance(transform.position,
                    SearchTarget.TargetEntity.transform.position + randomDirection * -0.3f) >
                SearchTarget.ChaseRange) continue;
            var direction = (SearchTarget.TargetEntity.transform.position - transform.position).normalized;
            if (Attack.CanAttack())
            {
                Attack.Execute(direction);
                await UniTask.WaitUntil(() => Attack.Status == AttackStatus.Idle,
                    PlayerLoopTiming.Update, cancellationToken);
                // Retargeting right after each attack lets the next swing pick a new monster or
                // player.
                SetNiceTarget();
            }
        }
    }
}
