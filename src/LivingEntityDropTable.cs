/*
 * Spawns experience orbs, weapons and weighted random items when an entity dies, using a drop
 * table looked up by the entity's data id. Depending on _isExpDropAllAtOnce, drops start either at
 * server death or at the end of the death animation; the same flag decides whether the loops wait
 * between drops or only yield a frame now and then. Each experience drop passes through a static
 * shared processor, which calls back into this instance to spawn an orb of a random allowed rank.
 * The static multipliers and the processor reset whenever a scene unloads.
 */
using Cysharp.Threading.Tasks;
using CyvaVan.Data;
using System;
using Traits;
using Stigma;
using Stigma.Implementation;
using UnityEngine;
using Random = UnityEngine.Random;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using ZLinq;
using Scripts.Util;
using UnityEngine.Serialization;
using Items;
using UnityEngine.Events;
using Data;
using Data.Weapons;

public class LivingEntityDropTable : LivingEntityDrop, IWithData<EntityDropTable>
{
    /// <summary>
    /// When true, drops are put off until the death animation ends and the loops only yield frames;
    /// when false, they start at server death and wait SpreadInterval between drops.
    /// </summary>
    [SerializeField] protected bool _isExpDropAllAtOnce;
    /// <summary>
    /// Passed straight to ExpManager.SpawnExp.
    /// </summary>
    [SerializeField] private bool _dropCalculatedFromCenter;
    /// <summary>
    /// When set, item drops take their x position from this transform, and its y becomes the item's
    /// height.
    /// </summary>
    [SerializeField] private Transform _dropTransform;

    private EntityDropTable _data;
    public EntityDropTable Data
    {
        // Looked up on first access and cached from then on.
        get => _data ?? (_data = Database.Search<EntityDropTable>(CurrentEntity.Data.Id));
        set => _data = value;
    }

    public static int BossDropMultiplier = 1;
    /// <summary>
    /// Shared by every drop table; each experience drop goes through Process, so anything
    /// registered here affects all entities until the next scene unload.
    /// </summary>
    public static readonly Processor<ABCRank, AttackEvent> DropExpProcessor = new Processor<ABCRank, AttackEvent>();

    public static float ItemDropChangeMultiplier = 1f;
    public static float WeaponDropChangeMultiplier = 1f;

    private const float DefaultThrowSpeed = 8f;

    [RuntimeInitializeOnLoadMethod]
    private static void InitializeExpFruitTables()
    {
        // The fruit tables stay an empty array until the database has finished loading.
        Database.OnLoaded += () =>
        {
            ExpFruitTables =
            new[]
            {
                Database.Search<ExpTable>("ExpTable_S_Fruit"),
                Database.Search<ExpTable>("ExpTable_M_Fruit"),
                Database.Search<ExpTable>("ExpTable_L_Fruit"),
                Database.Search<ExpTable>("ExpTable_XL_Fruit"),
                Database.Search<ExpTable>("ExpTable_XXL_Fruit")
            };
        };
    }

    private readonly List<SpawnItem> _spawnItems = new List<SpawnItem>();

    public static ExpTable[] ExpFruitTables = Array.Empty<ExpTable>();

    [RuntimeInitializeOnLoadMethod]
    private static void Init()
    {
        // Any scene unload puts the multipliers back to their neutral values and clears the
        // processor.
        SceneManager.sceneUnloaded += _ =>
        {
            BossDropMultiplier = 1;
            ItemDropChangeMultiplier = 1f;
            WeaponDropChangeMultiplier = 1f;
            DropExpProcessor.Clear();
        };
    }

    public void Start()
    {
        // DropItems, DropItemTraits and DropRatios are parallel arrays read at the same index, so
        // the last two must be at least as long as the first.
        for (int i = 0; i < Data.DropItems.Length; i++)
        {
            var spawnItem = new SpawnItem
            {
                itemId = Data.DropItems[i],
                itemTrait = Data.DropItemTraits[i],
                spawnRatio = Data.DropRatios[i]
            };
            _spawnItems.Add(spawnItem);
        }

        // DropExp calls this field, so any drop that happens before Start would find it
        // unassigned.
        _dropExpProcessorCallback = args => DropExpProcessorCallback(args);
    }

    protected override void OnServerDeadEventHandler(AttackEvent attackEvent)
    {
        // Kept so the animation-end handler can drop with the same event.
        _lastAttackEvent = attackEvent;

        // In all-at-once mode the drops happen in OnDeadAnimationEndEventHandler instead.
        if (_isExpDropAllAtOnce)
            return;

        if (attackEvent.attacker == null)
            return;
        // Summoned enemies of the Monster type drop nothing.
        if(CurrentEntity.TryGetComponent(out Enemy enemy) 
            && enemy.SummonType is SummonType.Monster)
            return;

        // Experience and item loops run at the same time without being awaited; weapons drop at
        // once, between them.
        DropExpAsync(attackEvent).Forget();

        if (Data.DropWeaponRank != ABCRank.None)
            DropWeapon();

        DropItem().Forget();
    }

    protected override void OnDeadAnimationEndEventHandler()
    {
        // Only acts when the server death handler has already stored an event.
        if (_lastAttackEvent == null)
            return;

        if (!_isExpDropAllAtOnce)
            return;

        if (_lastAttackEvent.attacker == null)
            return;

        if(CurrentEntity.TryGetComponent(out Enemy enemy) && enemy.SummonType is SummonType.Monster)
            return;

        DropExpAsync(_lastAttackEvent).Forget();

        if (Data.DropWeaponRank != ABCRank.None)
            DropWeapon();

        DropItem().Forget();
    }

    protected virtual async UniTask DropExpAsync(AttackEvent attackEvent)
    {
        float range = Data.SpreadRange;
        int expDropCount = Data.ExpDropCount;
        float spreadInterval = Data.SpreadInterval;

        // With the BurningEvent stigma on an enemy target, there are three times as many drops, a
        // range of at least 1.5 and an interval of at least 0.1. For example, 4 drops with range 1
        // become 12 drops with range 1.5, and an effect plays at the target's center.
        if (StigmaHolder.IsExist && StigmaHolder.Instance.IsApplied<BurningEvent>() && attackEvent.target.EntityType.HasAnyFlag(EntityType.Enemy))
        {
            range = Mathf.Max(Data.SpreadRange, 1.5f);
            expDropCount = Data.ExpDropCount * 3;
            spreadInterval = Mathf.Max(Data.SpreadInterval, 0.1f);

            Vector2 effectPosition = attackEvent.target.CenterPos;
            NetworkSingleton<EffectManager>.Instance.CreateEffect(
                PreloadedAssets.BrainExplosionEffect,
                effectPosition,
                Quaternion.identity,
                default,
                -1f,
                attackEvent.target.Center.gameObject,
                default,
                ValueModifyType.Fix,
                -1f,
                ValueModifyType.Fix,
                0f);
        }

        await DropLoop(attackEvent, range, expDropCount, spreadInterval);
    }

    protected virtual async UniTask DropLoop(AttackEvent attackEvent, float range, int expDropCount, float spreadInterval)
    {
        // Not all-at-once: waits spreadInterval after every drop, including the last. All-at-once:
        // yields one frame every (count/5)+1 drops; for 12 drops that step is 3, so it yields
        // after drops 3, 6 and 9.
        for (int i = 0; i < expDropCount; i++)
        {
            DropExp(attackEvent, range);

            if (!_isExpDropAllAtOnce)
            {
                await UniTask.WaitForSeconds(spreadInterval, false);
            }
            else if(i > 0 && i % ((expDropCount / 5) + 1) == 0)
            {
                await UniTask.Yield();
            }
        }
    }

    private void DropWeapon()
    {
        // The ABCRank is cast to WeaponRank, so ranks are compared by their numeric values;
        // weapons ranked None are excluded.
        var dropList = Database.GetAll<Weapon>().Where(x => x.Rank <= (WeaponRank)Data.DropWeaponRank).Where(x => x.Rank != WeaponRank.None).ToList();

        if (Data.DropWeaponItemCount.y == 0)
            return;

        // DropWeaponItemCount.y is the number of tries, and each one succeeds when the roll falls
        // below WeaponDropRate times the multiplier. For example, a rate of 0.5 skips any roll of
        // 0.5 or more.
        for (int i = 0; i < Data.DropWeaponItemCount.y; i++)
        {
            if (Data.WeaponDropRate * WeaponDropChangeMultiplier <= Random.Range(0f, 1f))
                continue;

            var spawnItem = Database.Search<global::Data.Items.Item>(dropList.RandomPick().Id);

            // Boss entities spawn weapons with a 0.8 offset instead of 0.
            float zRotateZOffset = Database.Search<global::Data.Entity>(CurrentEntity.Data.Id).EntityType.HasFlagNonAlloc(EntityType.Boss) ? 0.8f : 0f;

            var item = spawnItem.Spawn(transform.position.ToVector2(), Quaternion.identity, zRotateZOffset, ItemSpawnType.Drop);
            NetworkSingleton<ItemManager>.Instance.RpcDrop(
                item, item.itemSpriteTransform.position, ((Vector3)UnityEngine.Random.insideUnitCircle) * 1f, 1f, DefaultThrowSpeed);
        }
    }

    protected async UniTask DropItem()
    {
        // 아이템 드랍
        if (Data.DropItemCount.y != 0)
        {
            // Weighted pick: with ratios 2, 5 and 3 the sum is 10, and the integer roll in [0,10)
            // picks the first item on 0–1, the second on 2–6 and the third on 7–9.
            var sumOfRatio = _spawnItems.Sum(item => item.spawnRatio);

            var minDropCount = Data.DropItemCount.x;
            var maxDropCount = Data.DropItemCount.y;

            for (int i = 0; i < maxDropCount; i++)
            {
                // The first DropItemCount.x tries always drop; the rest up to y succeed only when
                // the roll falls below ItemDropRate times the multiplier.
                if (i >= minDropCount && Data.ItemDropRate * ItemDropChangeMultiplier <= Random.Range(0f, 1f))
                    continue;

                var randomPercent = Random.Range(0, sumOfRatio);
                int currentRatio = 0;

                // An empty list ends the whole method, not just this try.
                if (_spawnItems.Count == 0)
                    return;

                // spawnItem.spawnRatio 만큼 현재 가중치가 randomPercent보다 작을 경우 해당 아이템 스폰
                SpawnItem spawnItem = _spawnItems.FirstOrDefault(spawnItem =>
                {
                    // A null id anywhere the scan reaches throws and stops the drops.
                    if (spawnItem.itemId is null)
                        throw new System.NullReferenceException("ItemPrefab is null");

                    currentRatio += spawnItem.spawnRatio;
                    return randomPercent < currentRatio;
                });

                // null 검사
                if (Database.TrySearch<global::Data.Items.Item>(spawnItem.itemId, out var item))
                {
                    var entity = Database.Search<global::Data.Entity>(CurrentEntity.Data.Id);

                    var pos = transform.position;
                    if (_dropTransform != null)
                    {
                        pos.x =  _dropTransform.position.x;
                    }

                    var itemInstance = item.Spawn(pos.ToVector2(), Quaternion.identity, 0f, ItemSpawnType.Drop);

                    if (_dropTransform != null)
                    {
                        itemInstance.SetHeightPosition(_dropTransform.position.y);
                    }

                    // item 조화속성 부착
                    if (spawnItem.itemTrait != "NULL")
                        itemInstance.AddTrait(TraitManager.CreateTrait(
                            Database.Search<global::Data.Traits.Trait>(spawnItem.itemTrait)));


                    Vector3 dir = Random.insideUnitCircle;
                    // The direction is forced downward, so items land below their spawn point.
                    dir.y = -Mathf.Abs(dir.y);

                    float itemMoveSpeed = DefaultThrowSpeed;

                    Vector3 moveVector = dir * Data.ItemSpreadRange;
                    Vector3 startPos = itemInstance.itemSpriteTransform.position + moveVector;
                    // A landing point outside the world bound (margin 3) is clamped, and the move
                    // vector is recomputed to reach it.
                    if (!WorldBound.IsIn(startPos, 3f))
                    {
                        startPos = WorldBound.Clamp(startPos, 3f);
                        moveVector = startPos - itemInstance.itemSpriteTransform.position;
                    }

                    // LootTraitOrbItem 인 경우
                    // 땅에 박힌 상태로 생성되기 때문에 더 멀리 날아가도록 조정
                    if (itemInstance.TryGetComponent(out LootTraitOrbItem lootTraitOrbItem))
                    {
                        // If the estimated flight time is over 3, the speed is scaled so it comes
                        // to 3. For example, a distance of 48 at speed 8 with a gravity factor of
                        // 1 takes 6, so the speed doubles to 16.
                        var timeRequiredToTravelHalf = moveVector.magnitude / (itemMoveSpeed * lootTraitOrbItem.InitGravityFactor);
                        if(timeRequiredToTravelHalf > 3f)
                        {
                            var ratio = timeRequiredToTravelHalf / 3f;
                            itemMoveSpeed *= ratio;
                        }
                    }

                    NetworkSingleton<ItemManager>.Instance.RpcDrop(
                        itemInstance, itemInstance.itemSpriteTransform.position, moveVector, _itemJumpPower, itemMoveSpeed);
                }

                if (!_isExpDropAllAtOnce)
                {
                    await UniTask.WaitForSeconds(Data.SpreadInterval, false);
                }
                else if (i > 0 && i % ((maxDropCount / 5) + 1) == 0)
                {
                    await UniTask.Yield();
                }
            }
        }
    }

    protected void DropExp(AttackEvent attackEvent, float range)
    {
        // Each call rolls on its own against ExpDropRate, so the number of orbs per death varies.
        if (Random.Range(0f, 1f) > Data.ExpDropRate)
            return;

        // The rank the processor passes is ignored; only the range and the event it passes are
        // forwarded to the spawn callback.
        Action<ABCRank, AttackEvent> dropExp = (rank, evt) =>
        {
            _dropExpProcessorCallback.Invoke((range, evt));
        };

        DropExpProcessor.Process(Data.ExpDropRank, attackEvent, dropExp);
    }

    private Action<(float range, AttackEvent attackEvent)> _dropExpProcessorCallback;
    private AttackEvent _lastAttackEvent;

    [SerializeField] private float _itemJumpPower = 1f;

    private void DropExpProcessorCallback((float range, AttackEvent attackEvent) args)
    {
        List<ABCRank> usableExpRanks = new();
        foreach (ABCRank rank in Enum.GetValues(typeof(ABCRank)).Cast<ABCRank>())
        {
            // This reads _data directly, so it depends on Data having already been looked up,
            // which OnServerDead or the animation-end path does before any drop.
            if (_data.ExpDropRank.HasAnyFlag(rank))
            {
                usableExpRanks.Add(rank);
            }
        }
        if (usableExpRanks.Count == 0)
            return;
        // Picks uniformly among the flags set; for example, with two ranks set, each has a 50%
        // chance.
        var startExpRank = (usableExpRanks[Random.Range(0, usableExpRanks.Count)]);

        if(NetworkSingleton<ExpManager>.IsExist)
            NetworkSingleton<ExpManager>.Instance.SpawnExp(CurrentEntity.CenterPos, startExpRank,
                (args.attackEvent.attacker as Player)!, args.range, _dropCalculatedFromCenter);
    }
}
