/*
 * Server-side plant that, each time night begins, spawns its configured monsters in a ring around
 * itself and then kills itself. Start wires its death and stat-ready events. OnStartServer hooks
 * the day cycle so OnStatusChanged can launch CreateMonster, and OnStopServer unhooks it. Its max
 * health grows with the room's player count, and a death that is not a force kill makes a nearby
 * shout text.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using CyvaVan.Util;
using CyvaVan.Util.Preset;
using Mirror;
using UnityEngine;

public class HidePlant : SpawnMonsterPlant
{
    /// <summary>
    /// Each entry's Amounts array is indexed by room player count minus one, so it needs a value
    /// for every player count the room can have.
    /// </summary>
    [SerializeField] private List<MonsterSpawnData> _monsters;
    [SerializeField] private float _spawnRange = 4;
    [SerializeField] private float _spawnDelayBetweenMonsters = 0.05f;
    [SerializeField] private GameObject _breakEffect;

    public static readonly LazyAddressable<GameObject> HidePlantExplodeEffect =
        new LazyAddressable<GameObject>("HidePlantExplodeEffect");

    private void Start()
    {
        LivingEntity = GetComponent<LivingEntity>();

        // Removing before adding keeps the death handler from being attached twice to the same
        // entity.
        LivingEntity.OnServerDeadEvent -= OnServerMonsterGrassDestroyed;
        LivingEntity.OnServerDeadEvent += OnServerMonsterGrassDestroyed;
        LivingEntity.OnStatInitialized += OnStatInitialized;
    }

    private void OnStatInitialized()
    {
        if (!NetworkServer.active)
            return;

        if (!MonoSingleton<PlayerManager>.IsExist)
            return;

        // Adds 200 max health per room player after the base value, e.g. three players give +600.
        LivingEntity.Stat.MaxHealth.AddStatModifier(
            new StatModifierAdditive(this, 200 * PlayerManager.RoomPlayerCount, StatOrderType.BaseValuePostAdd));
    }

    private void OnServerMonsterGrassDestroyed(AttackEvent attackEvent)
    {
        // Force kills produce no shout.
        if (attackEvent.isForceKill)
            return;

        // The text appears at a random point within one unit of the plant.
        Vector2 spawnPosition = transform.position + (Vector3)Random.insideUnitCircle;

        NetworkSingleton<NPCTextManager>.Instance.CreateNPCText<LanguageNetworkString>(
            spawnPosition, new LanguageNetworkString("NPC_GrassHurt"), NPCTextType.Shout);
    }

    public override async UniTask<List<LivingEntity>> CreateMonster()
    {
        List<LivingEntity> spawnedEntities = new List<LivingEntity>();
        // The plant is invincible while spawning so damage cannot kill it mid-loop; this is
        // cleared just before it kills itself below.
        LivingEntity.IsInvincible = true;
        Vector3 spawnPosition = transform.position + new Vector3(0f, 0.1f, 0f);
        await UniTask.WaitForSeconds(0.02f);

        foreach (MonsterSpawnData monster in _monsters)
        {
            // Min(1, n) makes each batch hold at most one monster. With n = 3 the loop drops one,
            // waits, drops one, waits, then drops the last, and an n of zero or less skips the
            // entry.
            int batchSize = Mathf.Min(1, monster.Amounts[PlayerManager.RoomPlayerCount - 1]);
            int remainingMonsters = monster.Amounts[PlayerManager.RoomPlayerCount - 1];
            while (remainingMonsters > 0)
            {
                int currentBatch = Mathf.Min(batchSize, remainingMonsters);
                remainingMonsters -= currentBatch;

                for (int i = 0; i < currentBatch; i++)
                {
                    // The angle is in degrees and converted, so the offset lies on a circle of
                    // radius _spawnRange rather than inside it.
                    float randomAngle = Random.Range(0f, 360f);
                    float offsetX = _spawnRange * Mathf.Cos(randomAngle * Mathf.Deg2Rad);
                    float offsetY = _spawnRange * Mathf.Sin(randomAngle * Mathf.Deg2Rad);
                    Vector2 spawnOffset = new Vector2(offsetX, offsetY);

                    LivingEntity spawned = EntityManager.Instance.DropEntity(monster.Monster, spawnPosition,
                        spawnOffset, 1, 0.3f, ExplosionManager.YRatio);
                    // Drops that return null are left out of the returned list.
                    if (spawned != null)
                    {
                        spawnedEntities.Add(spawned);
                    }
                }

                // There is no wait after the final batch, so the next entry starts at once.
                if (remainingMonsters > 0)
                {
                    await UniTask.WaitForSeconds(_spawnDelayBetweenMonsters);
                }
            }
        }

        LivingEntity.IsInvincible = false;
        LivingEntity.Kill();

        return spawnedEntities;
    }

    [ClientRpc]
    private void RpcCreateEffect()
    {
        if (_breakEffect)
            NetworkSingleton<EffectManager>.Instance.CreateEffect(_breakEffect, transform.position);

        // The explosion effect is scaled to the spawn ring: with _spawnRange 4 it is 11.2 wide and
        // 11.2 times YRatio tall.
        NetworkSingleton<EffectManager>.Instance.CreateEffect(HidePlantExplodeEffect.Value, (Vector2)transform.position)
            .transform.localScale = new Vector2(_spawnRange, _spawnRange * ExplosionManager.YRatio) * 2.8f;
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        if (!NetworkSingleton<DayCycleManager>.IsExist)
            return;

        NetworkSingleton<DayCycleManager>.Instance.OnStatusChanged += OnStatusChanged;
    }

    private void OnStatusChanged(DayCycleType dayCycleType)
    {
        // A dead plant spawns nothing; at night a live plant starts spawning without awaiting the
        // result.
        if (LivingEntity.IsDead)
            return;

        if (dayCycleType == DayCycleType.Night)
        {
            CreateMonster().Forget();
        }
    }

    public override void OnStopServer()
    {
        base.OnStopServer();

        if (NetworkSingleton<DayCycleManager>.IsExist)
        {
            NetworkSingleton<DayCycleManager>.Instance.OnStatusChanged -= OnStatusChanged;
        }
    }
}
