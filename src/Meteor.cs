/*
 * Pooled networked meteor. On spawn it picks a random sprite; on the server it shows a warning
 * circle, waits explosionTime, shakes every client's camera by distance, creates an explosion, and
 * after the rest of animationTime releases itself to the pool. Subclasses change the damage
 * through GetDamage and the warning through SpawnWaringRange.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using Data.Items;
using KBLegacySounds;
using CyvaVan.Data;
using Mirror;
using UnityEngine;
using UnityEngine.Serialization;

public class Meteor : NetworkBehaviour, IPoolSpawn
{
    /// <summary>
    /// FormerlySerializedAs keeps values saved under the old underscore names.
    /// </summary>
    [FormerlySerializedAs("_explosionTime")] [SerializeField] private float explosionTime = .75f;
    [FormerlySerializedAs("_animationTime")] [SerializeField] private float animationTime = 1.5f;
    [FormerlySerializedAs("_range")] [SerializeField] private float range = 5;
    [FormerlySerializedAs("_maxShakeIntensity")] [SerializeField] private float maxShakeIntensity = 0.5f;
    [FormerlySerializedAs("_maxShakeDistance")] [SerializeField] private float maxShakeDistance = 5;
    [FormerlySerializedAs("_damage")] [SerializeField] protected float damage = 150f;
    
    [FormerlySerializedAs("_spriteRenderer")] [SerializeField] private SpriteRenderer spriteRenderer;
    [FormerlySerializedAs("_sprites")] [SerializeField] private Sprite[] sprites =  System.Array.Empty<Sprite>();
    [FormerlySerializedAs("_spawnWarningRange")] [SerializeField] private bool spawnWarningRange = true;

    [FormerlySerializedAs("_explosionType")] [SerializeField] private ExplosionType explosionType;

    private Entity _entity;

    private CancellationTokenSource _shakeCts;
    
    private void Awake()
    {
        _entity = GetComponent<Entity>();
    }

    public void OnSpawned()
    {
        // The integer overload of Random.Range excludes its maximum, so any sprite index is valid.
        spriteRenderer.sprite = sprites[Random.Range(0, sprites.Length)];
        MeteorTask().Forget();
    }

    private async UniTask MeteorTask()
    {
        // All timing, damage and pooling run only on the server.
        if (!NetworkServer.active) return;
        
        if (spawnWarningRange)
            SpawnWaringRange();
        await UniTask.Delay((int)(explosionTime*1000),cancellationToken: this.GetCancellationTokenOnDestroy() );
        // Each client scales the shake by its own distance.
        CmdShakeCamera();
        
        if (NetworkServer.active && Random.value < 0.02f)
        {
            Database.Search<Data.Items.Item>("Item_LootTraitOrb_Dark").Spawn(transform.position, Quaternion.identity);
        }
        
        // Damage comes from the virtual GetDamage, so subclasses can scale it.
        NetworkSingleton<ExplosionManager>.Instance.CreateExplosion(_entity, transform.position, GetDamage(), range, _entity.AttackTargets, TeamType.Monster, explosionType:explosionType);
        // The remaining time is animationTime minus explosionTime: with the defaults, 1.5 - 0.75 =
        // 0.75 s, or 750 ms.
        await UniTask.Delay((int)((animationTime - explosionTime)*1000), cancellationToken: this.GetCancellationTokenOnDestroy());
        _shakeCts?.Cancel();
        _shakeCts?.Dispose();
        _shakeCts = null;
        NetworkPoolManager.Release(this);
    }

    [Command(requiresAuthority = false)]
    private void CmdShakeCamera()
    {
        RpcShakeCamera();
    }
    
    [ClientRpc]
    private void RpcShakeCamera()
    {
        if (!LocalPlayer.Player)
            return;
        float distance = Vector3.Distance(transform.position, LocalPlayer.Player.transform.position);
        // Intensity fades linearly with distance: with maxShakeDistance 5 and distance 2.5,
        // intensity is half the maximum, and at 5 or more it is 0.
        float intensity = Mathf.Lerp(maxShakeIntensity, 0, Mathf.Clamp01(distance / maxShakeDistance));
        ShakeCamera.Instance.GoShake(intensity, 0.75f);
    }
    
    protected virtual void SpawnWaringRange()
    {
        // The circle uses the explosion range and lasts explosionTime, so it disappears just as
        // the explosion occurs.
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.CircleMiddle, transform.position, transform.position,
            explosionTime, range, true, ExplosionManager.YRatio);
    }
    
    protected virtual float GetDamage()
    {
        return damage;
    }
}
