/*
 * Plant that, when night begins on the server, replaces itself with a monster spawn animation and
 * then force-kills and releases itself. The monster is produced later by that animation object, so
 * CreateMonster returns an empty list. Clients play an optional spawn effect when the flower
 * starts.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using CyvaVan.Util;
using CyvaVan.Util.Preset;
using UnityEngine;

public class MonsterFlower : SpawnMonsterPlant
{
    [SerializeField] private MonsterSpawnAnimationBase monsterSpawnPrefab;

    [SerializeField] private GameObject SpawnEffect;

    private void Start()
    {
        LivingEntity = GetComponent<LivingEntity>();

        LivingEntity.OnServerDeadEvent -= OnServerMonsterGrassDestroyed;
        LivingEntity.OnServerDeadEvent += OnServerMonsterGrassDestroyed;
    }

    private void OnServerMonsterGrassDestroyed(AttackEvent attackEvent)
    {
        // Unlike HidePlant, this handler shouts on force kills as well.
        NetworkSingleton<NPCTextManager>.Instance.CreateNPCText<LanguageNetworkString>(
            transform.position, new LanguageNetworkString("NPC_GrassHurt"),
            NPCTextType.Shout);
    }

    public override async UniTask<List<LivingEntity>> CreateMonster()
    {
        List<LivingEntity> spawnedEntities = new List<LivingEntity>();

        // A flower that is already dead returns the empty list without spawning anything.
        if (LivingEntity.IsDead)
            return spawnedEntities;

        // Passes the current health fraction, e.g. 30 of 60 health gives 0.5.
        NetworkPoolManager.Get(monsterSpawnPrefab, transform.position, Quaternion.identity)
            .SpawnMonster(LivingEntity.Health / LivingEntity.Stat.MaxHealth.Value, null);

        AttackEvent attackEvent = new AttackEvent
        {
            attacker = null,
            target = LivingEntity,
            damage = 0.0f,
            damageType = DamageType.Melee,
            isCritical = false,
            isProcessable = true,
            isForceKill = true
        };
        // isForceKill marks this as a scripted death, with zero damage and no attacker.
        LivingEntityManager.Instance.Kill(attackEvent);

        NetworkPoolManager.Release(gameObject);
        // Awaits nothing; it only lets the method keep its async signature.
        await UniTask.CompletedTask;

        return spawnedEntities;
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        if (!NetworkSingleton<DayCycleManager>.IsExist)
            return;

        NetworkSingleton<DayCycleManager>.Instance.OnStatusChanged += OnStatusChanged;
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        if(SpawnEffect != null)
            Instantiate(SpawnEffect,  transform.position, Quaternion.identity);
    }

    private void OnStatusChanged(DayCycleType dayCycleType)
    {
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
