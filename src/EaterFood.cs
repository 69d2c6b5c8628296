/*
 * Runs a pooled prop whose animation events trigger up to three attack actions and its own
 * release. Awake wires those events, and OnSpawned starts the animation through the Go trigger.
 * Each action plays a particle effect and a camera shake. On the server only, it also damages
 * players in range who are not invincible and drops an item. BossInit must be called before the
 * animation reaches an action, or the action does nothing.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.Serialization;

public class EaterFood : MonoBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    [SerializeField] private string _foodItemID;

    private AnimationEventTriggers _animationEventTriggers;
    
    protected BossBase BossBase;
    /// <summary>
    /// Each entry matches an action index. A missing entry makes that animation event do nothing.
    /// </summary>
    [SerializeField] protected List<EaterFoodData> EaterFoodDataList = new();
    private Animator _animator;
    private static readonly int GoHash = Animator.StringToHash("Go");

    [Serializable]
    protected struct EaterFoodData
    {
        public float ActionDamageRatio;
        public float ActionRange;
        public Transform ActionDamageTransform;
        public GameObject ActionParticlePrefab;
        public int FoodItemCount;
        public float YRatio;
        public float ShakeDuration;
        public float ShakeStrength;
    }
    
    public void BossInit(BossBase bossBase)
    {
        BossBase = bossBase;
    }
    
    protected void Awake()
    {
        _animationEventTriggers = GetComponentInChildren<AnimationEventTriggers>();
        // The first three callbacks map to action indexes 0 to 2, and the fourth returns the
        // object to the pool.
        _animationEventTriggers.Init(
            () => Action(0),
            () => Action(1),
            () => Action(2),
            () => Release());
        _animator = GetComponentInChildren<Animator>();
    }
    
    private void Release()
    {
        // Rebinding resets the animator before the object goes back to the pool, so the next spawn
        // starts from the beginning.
        _animator.Rebind();
        PoolManager.Release(this);
    }

    public virtual void Action(int index)
    {
        if (index < 0 || index >= EaterFoodDataList.Count)
        {
            return;
        }
        
        if (BossBase == null)
        {
            return;
        }

        EaterFoodData data = EaterFoodDataList[index];
        Vector3 actionPosition = data.ActionDamageTransform.position;
        
        
        NetworkSingleton<EffectManager>.Instance.CreateEffect(data.ActionParticlePrefab, actionPosition);
        
        MonoSingleton<ShakeCamera>.Instance.GoShake(data.ShakeStrength, data.ShakeDuration);
        
        // Effects play on every instance, but damage and item drops happen only on the server.
        if (NetworkServer.active == false)
        {
            return;
        }
        
        var targets = EntityManager.GetAttackTargetsInRange(EntityType.Player, data.ActionRange, (Vector2)actionPosition, data.YRatio, false, false, false);

        foreach (var target in targets)
        {
            if (target is Player player && player.IsInvincible == false)
            {
                // Damage is the boss's attack scaled by the ratio. If the built event carries 100
                // damage and the ratio is 0.5, the player takes 50.
                var attackEvent = BossBase.GetAttackEvent(Vector3.zero, 1f).Build();
                attackEvent.damage *= data.ActionDamageRatio;
                (player as IDamageTaker).TakeDamage(attackEvent);
            }
        }

        // The item lands at a random point within one unit of the action position.
        ItemDataExtension.Spawn(CyvaVan.Data.Database.Search<Data.Items.Item>(_foodItemID), actionPosition + (Vector3)UnityEngine.Random.insideUnitCircle, Quaternion.identity, float.NaN, ItemSpawnType.Drop);
    }

    private void OnDrawGizmos()
    {
        foreach (var data in EaterFoodDataList)
        {
            Gizmos.color = Color.red;
            // Draws each action's damage range as an ellipse flattened by its own YRatio.
            GizmosExtensions.DrawWireArc2(data.ActionDamageTransform.position, new Vector3(-1f, 0f, 0f), 360f, data.ActionRange, 8,
                data.YRatio);
        }
    }

    public void OnSpawned()
    {
        _animator.SetTrigger(GoHash);
    }
    
    public void OnDespawned()
    {
    }
}
