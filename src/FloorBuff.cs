/*
 * Aura component that, once spawned, buffs nearby teammates once per second through the required
 * EnemyBuffHandle and plays a range-sized effect and sound each pulse. OnSpawned cancels any
 * running pulse loop and starts a new one on a token linked to the object's destroy token;
 * OnDespawned and OnDestroy cancel it, and the loop also ends when the owning entity is dead.
 */
using Cysharp.Threading.Tasks;
using System.Threading;
using UnityEngine;

[RequireComponent(typeof(EnemyBuffHandle))]
public class FloorBuff : LivingEntityComponent, IPoolable
{   
    [SerializeField]
    protected Transform _effectTransform;
    [SerializeField]
    protected GameObject _particleEffectPrefab;
    [SerializeField]
    protected SoundEnum _soundEnum;
    [SerializeField]
    private bool _isIgnoreSelf;
    [SerializeField]
    private bool _isIgnoreSameTypes;
    
    [SerializeField]
    private float _range;

    protected EnemyBuffHandle _enemyBuffHandle;
    
    private CancellationTokenSource _cancellationTokenSource;
    /// <summary>
    /// Scales the spawned particle shape radius and each child's local scale to the buff range so
    /// the visual matches the area buffed.
    /// </summary>
    protected void PlayEffect(Vector2 direction)
    {
        if (_particleEffectPrefab)
        {
            var spawnedEffect = NetworkSingleton<EffectManager>.Instance.CreateEffect(_particleEffectPrefab, _effectTransform.position, direction).transform;
            var shape = spawnedEffect.GetComponent<ParticleSystem>().shape;
            shape.radius = _range;
            foreach (Transform child in spawnedEffect)
            {
                child.localScale = Vector3.one * _range;
            }
        }
        if (_soundEnum != SoundEnum.None)
        {
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                SoundEnum = _soundEnum, Volume = 1f, MinDistance = 3f, Position = _effectTransform.position
            });
        }
        
    }

    protected override void Awake()
    {
        base.Awake();
        _enemyBuffHandle = GetComponent<EnemyBuffHandle>();
    }

    protected virtual bool AttackTarget(Entity target)
    {
        if (!CurrentEntity.CanBuff(target))
            return false;
        _enemyBuffHandle.BuffTarget(target);
        return true;
    }

    /// <summary>
    /// Waits one second before each pulse, so the first buff lands a second after spawning; death
    /// is checked after the pulse, so one pulse still runs on the tick the entity is found dead.
    /// </summary>
    private async UniTask BuffTarget(CancellationToken cancellationToken = default)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            await UniTask.Delay(1000, cancellationToken: cancellationToken);
            OnAttack();
            if (CurrentEntity.IsDead)
                return;
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        _cancellationTokenSource?.Cancel();
    }

    public virtual void OnSpawned()
    {
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(this.destroyCancellationToken);
        BuffTarget(_cancellationTokenSource.Token).Forget();
    }

    public void OnDespawned()
    {
        _cancellationTokenSource?.Cancel();
    }
    
    /// <summary>
    /// Skips the owner, and with _isIgnoreSelf also every teammate sharing the owner's data id;
    /// each pulse plays the effect once even when nobody was buffed.
    /// </summary>
    protected virtual void OnAttack()
    {
        foreach (var target in CurrentEntity.GetTeamInRange(_range))
        {
            if (target == CurrentEntity)
                continue;
            if (_isIgnoreSelf && target.Data.Id == CurrentEntity.Data.Id)
                continue;
            if (_isIgnoreSameTypes && target == CurrentEntity)
                continue;
            AttackTarget(target);
        }
        PlayEffect(Vector2.zero);
    }
    protected void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(CurrentEntity.CenterPos, _range);
    }
}
