/*
 * Pooled networked hand attack: after a short delay it plays its particles and, on the server,
 * damages and knocks back targets in range, then returns itself to the pool. OnSpawned creates the
 * cancellation source that both async routines depend on, and OnDespawned cancels it.
 * CheckBossClose, started from OnStartClient, runs only on the server and polls each frame for a
 * nearby boss; on finding one it spawns an effect and releases the hand early. A hit also has a
 * small chance of dropping a dark trait orb.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using Data.Items;
using KBLegacySounds;
using CyvaVan.Data;
using Mirror;
using UnityEngine;

public class DevilHand : NetworkBehaviour,IPoolable
{
    [SerializeField] private float _handUpTime = 0.75f;
    [SerializeField] private float _handTime = 1.5f;
    [SerializeField] private float _range = 5f;
    [Header("On Hitted")]
    [SerializeField] private float _damage = 30;
    [SerializeField] private float _strength = 3;
    [SerializeField] private float _duration = 3f;
    [SerializeField] private float _height = 1.5f;


    private ParticleSystem _particleSystem;
    private Entity _currentEntity;
    
    private CancellationTokenSource _cancellationTokenSource;
    
    private void Awake()
    {
        _particleSystem = GetComponentInChildren<ParticleSystem>();
        // The owning entity in the parent chain supplies the attack targets and is recorded as the
        // attacker.
        _currentEntity = GetComponentInParent<Entity>();
    }

    public void OnSpawned()
    {
        
        _cancellationTokenSource = new CancellationTokenSource();
        HandTask().Forget();
    }
    
    public override void OnStartClient()
    {
        base.OnStartClient();
        CheckBossClose().Forget();
    }
    
    public void OnDespawned()
    {
        // Cancelling ends any pending delay or polling loop, and clearing the field makes routines
        // started afterwards return at once.
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource = null;
    }

    private async UniTask CheckBossClose()
    {
        if (!NetworkServer.active)
            return;
        
        // CheckBossClose relies on OnSpawned having already created the source; otherwise it exits
        // without polling.
        if (_cancellationTokenSource == null)
            return;
        
        while (!_cancellationTokenSource.IsCancellationRequested)
        {
            var entities = EntityManager.GetAttackTargetsInRange(EntityType.Boss, 1.5f, transform.position, 0.64f);
            
            if (entities.Count > 0)
            {
                NetworkSingleton<EffectManager>.Instance.CreateDevilEffect(transform.position, Vector2.up);
                // Cancelling first stops HandTask's pending delays, so the hand is not released a
                // second time.
                _cancellationTokenSource?.Cancel();
                NetworkPoolManager.Release(this);
                break;
            }
            
            await UniTask.Yield(_cancellationTokenSource.Token);
        }
    }
    
    
    private async UniTask HandTask()
    {
        if (_cancellationTokenSource == null)
            return;
        
        // Seconds are converted to milliseconds, so the default 0.75 becomes 750. Cancellation
        // ends the task here and skips the attack.
        await UniTask.Delay((int)(_handUpTime*1000), cancellationToken: _cancellationTokenSource.Token);
        
        
        // Particles play on every instance, but only the server resolves hits.
        _particleSystem.Play();
        if (!NetworkServer.active) return;
        var entities = EntityManager.GetAttackTargetsAndPointInRange(_currentEntity.AttackTargets, _range, transform.position, ExplosionManager.YRatio);
        
        // A 2% chance per activation.
        if (NetworkServer.active && Random.value < 0.02f)
        {
            Database.Search<Data.Items.Item>("Item_LootTraitOrb_Dark").Spawn(transform.position, Quaternion.identity);
        }

        foreach (var entity in entities.Keys)
        {
            if (entity is LivingEntity livingEntity)
            {
                
                // Plain entities and pushable items are affected; items that are not pushable are
                // skipped.
                if (!entity.TryGetComponent(out Item item) || item.Data.Interaction.IsPushable)
                {
                    livingEntity.TakeDamage(new AttackEvent()
                    {
                        damage = livingEntity.Team == TeamType.Gimmick ? 0 : _damage,
                        attacker = _currentEntity,
                        damageType = DamageType.Melee | DamageType.Execution,
                        position = entities[entity]
                    });

                    // A resistance of 1 or more cancels knockback entirely.
                    if (livingEntity.Stat.KnockBackResistance.Value < 1)
                    {
                        // With resistance 0.25, multiple is 0.75, so the target flies 3 * 0.75 =
                        // 2.25 units at a speed of 2.25 / 3 = 0.75.
                        float multiple = 1 - livingEntity.Stat.KnockBackResistance.Value;
                        var direction = (entities[entity] - (Vector2)transform.position).normalized;
                        // A target exactly at the centre has no direction, so it is pushed
                        // straight up.
                        direction = direction == Vector2.zero ? Vector2.up : direction;
                        var targetPosition = (Vector2)transform.position + direction * (_strength * multiple);
                        // Landing points outside the world bound are moved to the nearest edge
                        // point.
                        targetPosition = WorldBound.IsIn(targetPosition) ? targetPosition : WorldBound.FindClosestEdgePoint(targetPosition);
                        livingEntity.ThrowToPoint(targetPosition, _height, _strength * multiple / _duration);  
                    }
                }

                
            }
        }


        await UniTask.Delay((int)(_handTime*1000), cancellationToken: _cancellationTokenSource.Token);
        NetworkPoolManager.Release(this);
    }
}
