/*
 * Boss skill that grabs the closest pickable item with psychic power, holds it, then throws it at
 * a point and hits the area where it lands. Skill finds and lifts the item, then stores a throw
 * target and direction in the shared Target and Direction. OnAttack runs later, reads those
 * values, throws the held item behind a circular warning and deals area damage where it lands. The
 * held item lives in the parent MonsterItemHolder, which Skill, OnAttack and DropPlayer all share.
 * Client RPCs show a glow on a grabbed living entity and remove it when the item is thrown, the
 * skill stops or the boss dies.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;
using UnityEngine.Serialization;
using ZLinq;

public class BossSkill_Psychic : BossSkillHolder
{
    [SerializeField] private Effect _psyChicEffect;
    [SerializeField] private GameObject _attackEffect;
    private MonsterItemHolder _monsterItemHolder;
    private static readonly int PsychicHash = Animator.StringToHash("Psychic");
    private static readonly int PsychicRaiseHash = Animator.StringToHash("PsychicRaise");
    private static readonly int PsychicEndHash = Animator.StringToHash("PsychicEnd");
    private Effect _attackEffectInstance;

    /// <summary>
    /// The holder is looked up in the parent hierarchy on first use and then cached.
    /// GetComponentInParent also checks this object itself.
    /// </summary>
    private MonsterItemHolder MonsterItemHolder
    {
        get
        {
            if (_monsterItemHolder == null)
            {
                _monsterItemHolder = GetComponentInParent<MonsterItemHolder>();
            }

            return _monsterItemHolder;
        }
    }

    private void Awake()
    {
        // Subscribed once in Awake, so a held item is released when the boss dies on the server
        // instead of staying attached to it.
        CurrentEntity.OnServerDeadEvent += DropPlayer;
    }

    private void DropPlayer(AttackEvent attackEvent)
    {
        if (MonsterItemHolder.ItemHolder.IsHoldingItem == false)
        {
            return;
        }

        // The item is unparented first so it does not move with the boss object. The holder then
        // drops it, and the glow is cleared on clients.
        MonsterItemHolder.ItemHolder.HoldingItem.transform.SetParent(null);
        MonsterItemHolder.Drop();
        RpcRemovePsychicEffect();
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        MonsterItemHolder.ItemHolder.HoldParent.localPosition = Vector3.zero;
        // The hold point is reset and the held item is pinned before anything is grabbed. OnAttack
        // releases the pin just before the throw.
        MonsterItemHolder.ItemHolder.NetworkfixHoldingItem = true;
        BossAnimator.SetTrigger(PsychicHash);
        BossWatch.SetWatchDir(Direction, 0f);


        await UniTask.Delay(500, cancellationToken: cancellationToken);

        // ms 초 내부에서 범위 검색해서 던질 아이템 찾기
        var livingEntities = Helpers.EntitySearcher.FindDistanceOrderedEntities(CurrentEntity.transform.position,
            Data.SkillTargetType);
        // Entities arrive in distance order, so the first pickable Item is the closest one. Index
        // i is declared outside the loop so the target choice below can use it.
        var findEntities = livingEntities.ToArray();
        int i;
        for (i = 0; i < findEntities.Length; i++)
        {
            var entity = findEntities[i];
            if (entity == null)
                continue;
            var item = entity.GetComponent<Item>();

            if (item == null || item.IsCanPickUp == false)
                continue;

            var sequence = DOTween.Sequence();

            if (entity is LivingEntity livingEntity)
            {
                // If a grabbed living entity dies during the skill, the skill ends. The local
                // handler unsubscribes itself, so it fires at most once.
                livingEntity.OnServerDeadEvent += OnLivingEntityDead;
                void OnLivingEntityDead(AttackEvent attackEvent)
                {
                    livingEntity.OnServerDeadEvent -= OnLivingEntityDead;
                    StopSkill();
                }


                RpcPsychicEffect(livingEntity);
            }


            // Over 0.5 s the item root flies to the boss center, while its sprite moves to the
            // hold point and turns to match its rotation. After that the holder takes the item.
            await sequence.Join(
                item.transform.DOMove(CurrentEntity.CenterPos, 0.5f)).Join(
                item.itemSpriteTransform.DOMove(
                    MonsterItemHolder.ItemHolder.HoldParent.position + item.itemSpriteTransformOffset,
                    0.5f)).Join(item.itemSpriteTransform
                    .DORotateQuaternion(MonsterItemHolder.ItemHolder.HoldParent.rotation, 0.5f)).SetUpdate(UpdateType.Late)
                .SetEase(
                    Ease.InSine).WithCancellation(cancellationToken);

            BossAnimator.SetTrigger(PsychicRaiseHash);
            MonsterItemHolder.PickUpItem(item);
            break;
        }

        // After a break, i is the index of the grabbed item, and the throw target is the next
        // entity in distance order. If nothing was grabbed, i equals Length and a random direction
        // is used. Example: with four entities and the item found at index 1, the target becomes
        // index 2.
        if (i + 1 < findEntities.Length)
        {
            Target = findEntities[i + 1];

            Direction = (Target.CenterPos - CurrentEntity.CenterPos).normalized;
        }
        else
        {
            Target = null;
            // A random point within 5 units, once normalized, gives only a random unit direction.
            var randomPos = CurrentEntity.CenterPos + (Random.insideUnitCircle * 5);
            Direction = (randomPos - CurrentEntity.CenterPos).normalized;
        }

        BossWatch.SetWatchDir(Direction, 0f);


        // 2초 대기
        await UniTask.WaitForSeconds(2, cancellationToken: cancellationToken);

        BossAnimator.SetTrigger(PsychicEndHash);
    }

    protected override async UniTask OnAttack(CancellationToken cancellationToken)
    {
        // 던질 아이템 오브젝트 
        var holdingItem = MonsterItemHolder.ItemHolder.HoldingItem;

        // Throw distance is capped at AttackValue. A target 10 units from the sprite with
        // AttackValue 4 gives a landing point 4 units along that line. In the random case the item
        // moves only 1 unit.
        Vector2 direction;
        // The direction is measured from the sprite, because that is where the held item is drawn.
        if (Target != null)
        {
            // 아이템 위치 기준 타겟 방향 
            direction = Target.CenterPos - (Vector2)holdingItem.itemSpriteTransform.position;
        }
        else
        {
            Vector2 directionPos = CurrentEntity.CenterPos + (Random.insideUnitCircle * 5f);
            direction = (directionPos - CurrentEntity.CenterPos).normalized;
        }

        // 던질 방향
        Direction = Vector2.ClampMagnitude(direction, Data.AttackValue);

        // 던질 위치(게임 오브젝트 위치 + 방향)
        var thrownPos = (Vector2)holdingItem.itemSpriteTransform.position + Direction;


        // 던지는데 걸리는 시간 
        var throwTime =
            MonsterItemHolder.GetThrowTime(thrownPos, MonsterItemHolder.ItemHolder.ThrowSpeed);

        // 던질 아이템 떨어뜨리기
        holdingItem.transform.SetParent(null);


        // The warning is a circle of radius SkillScale / 2 at the landing point, shown for
        // throwTime. It matches the area that is hit later.
        var warningRange = NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.Circle, thrownPos,
            thrownPos,
            throwTime,
            SkillScale / 2f
            , false, 0.5f, false, 0f);

        NetworkSingleton<WarningRangeManager>.Instance.SpawnWarningRange(warningRange);


        // The pin is released before Throw so the holder can move the item.
        MonsterItemHolder.ItemHolder.NetworkfixHoldingItem = false;


        MonsterItemHolder.Throw(thrownPos);

        await UniTask.WaitForSeconds(throwTime, cancellationToken: cancellationToken);

        // After landing, a thrown living entity itself takes AttackValue damage, on top of
        // whatever the area attack hits.
        if (holdingItem.TryGetComponent<LivingEntity>(out var livingEntity))
        {
            livingEntity.TakeDamage(new AttackEvent(CurrentEntity, Data.AttackValue, Vector2.zero, Vector2.zero, 0f));
        }

        RpcRemovePsychicEffect();

        RpcAttackInRangePosition(SkillScale / 2f, thrownPos, 0.766f, false);

        RpcCreateGroundedEffect(thrownPos);

        StopSkill();
    }

    public override void StopSkill()
    {
        base.StopSkill();
        // Every stop also clears the glow, whether it comes from a grabbed entity dying or from
        // the end of OnAttack.
        RpcRemovePsychicEffect();
    }

    protected override void OnEntityCollision(Entity target)
    {
        AttackTarget(target);

    }

    [ClientRpc]
    private void RpcPsychicEffect(LivingEntity livingEntity)
    {
        // Each client keeps only one effect reference, so a later grab overwrites it. The effect
        // follows the entity's Center transform.
        _attackEffectInstance =
            PoolManager.Get<Effect>(_psyChicEffect, livingEntity.CenterPos, Quaternion.identity);

        _attackEffectInstance.SetTarget(livingEntity.Center, false);
    }

    [ClientRpc]
    private void RpcRemovePsychicEffect()
    {
        // A client that never spawned the glow has nothing to stop.
        if (_attackEffectInstance == null)
        {
            return;
        }

        _attackEffectInstance.StopAndRelease(ParticleSystemStopBehavior.StopEmitting);
    }

    [ClientRpc]
    private void RpcCreateGroundedEffect(Vector2 pos)
    {
        var effect = PoolManager.Get<GameObject>(_attackEffect, pos, Quaternion.identity);
        // The effect is scaled to SkillScale / 2 to match the warning and damage radius.
        effect.transform.localScale = Vector3.one * (SkillScale / 2);
    }
}
