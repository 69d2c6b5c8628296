/*
 * Ranged enemy that replaces the base attack loop with a server-only coroutine started on spawn
 * and stopped on despawn. The coroutine waits for the attack to go idle, then each frame, if the
 * enemy is alive, has targets and may attack, re-searches a missing or inactive target, fires
 * toward the closest point on the target's collider, runs the monster attack action when
 * supported, and waits for idle plus a spare time before searching again. Damage taken on the
 * server also forces a new search, and the target loop re-searches whenever the target is null or
 * dead.
 */
using System.Collections;
using Cysharp.Threading.Tasks;
using Movements;
using UnityEngine;
using Attacks;
using Mirror;

public class LongAttackEnemy : Enemy,  IPoolable, IPoolSpawn, IPoolDespawn
{
    private Kiting _kiting;

    private Coroutine _loopCoroutine;

    protected override void Start()
    {
        base.Start();
        _kiting = Movement as Kiting;
        LivingEntity.OnServerDamageTaken += OnServerTakeDamage;
    }

    public override void OnSpawned()
    {
        if (NetworkServer.active == false)
        {
            return;
        }
            
        _loopCoroutine = StartCoroutine(Loop());
    }

    protected override async UniTask FindTargetLoop(System.Threading.CancellationToken cancellationToken)
    {
        while (cancellationToken.IsCancellationRequested == false)
        {
            // 공격 중일 때 까지 기다리기
            await UniTask.WaitUntil(() => Attack.Status != AttackStatus.Attacking, cancellationToken: cancellationToken, cancelImmediately:false);

            // 타겟이 없으면 새로 찾기
            if (SearchTarget.TargetEntity == null || (SearchTarget.TargetEntity as LivingEntity)?.IsDead == true)
            {
                SearchTarget.Search(true);
            }
        }
    }

    public override void OnDespawned()
    {
        if (NetworkServer.active == false)
        {
            return;
        }

        if (_loopCoroutine != null)
        {
            // Stopping here keeps a second Loop from running alongside the first when the pooled
            // object spawns again.
            StopCoroutine(_loopCoroutine);
            _loopCoroutine = null;
        }
	}

    private void OnServerTakeDamage(AttackEvent attackEvent)
	{
        SearchTarget.Search(true);
	}

    /// <summary>
    /// 기본적으로 사용 안함
    /// </summary>
	protected override UniTask AttackLoop(System.Threading.CancellationToken cancellationToken)
    {
        // A completed task leaves the base attack logic idle, since Loop does the attacking.
        return UniTask.CompletedTask;
    }

    private IEnumerator Loop()
    {

        // Skips one frame before waiting for the attack status to become idle.
        yield return null;
        yield return new WaitUntil(() => Attack.Status == AttackStatus.Idle);

        while (true)
        {
            yield return null;

            if (Attack.Status != AttackStatus.Idle
                || LivingEntity.IsDead
                || LivingEntity.AttackTargets is EntityType.None
                || MonsterStateController.CanAttack == false)
                continue;
                
            if (SearchTarget.TargetEntity == null || !SearchTarget.TargetEntity.gameObject.activeSelf)
            {
                SearchTarget.Search(true);
            }

            if (SearchTarget.TargetEntity == null)
            {
                continue;
            }

            // The direction is the normalized vector to the nearest collider point; a target edge
            // 3 units to the right gives (1, 0).
            Attack.Execute((SearchTarget.TargetEntity.Collider2D.ClosestPoint(transform.position)-(Vector2)transform.position).normalized);

            if (Attack is IMonsterAttack attacker)
                attacker.ExecuteAttackAction();

            yield return new WaitUntil(() => Attack.Status == AttackStatus.Idle);
            yield return new WaitForSeconds(attackSpareTime);
            SearchTarget.Search(true);

        }
    }

	public override bool Weaved()
	{
		return true;
	}
}
