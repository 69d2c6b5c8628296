/*
 * Runs a pooled shock wave on the server. It tells clients to play the effect once, breaks the
 * item through the required BreakHandle, and throws every living entity in range away from a push
 * origin. A flag keeps the client effect from replaying until the object is despawned back to the
 * pool.
 */
using Data;
using CyvaVan.Data;
using Mirror;
using UnityEngine;

[RequireComponent(typeof(BreakHandle))]
public class ShockWaveHandle : NetworkBehaviour, IPoolable, IPoolSpawn, IPoolDespawn, IWithData<ShockWaveItem>
{
    [SerializeField] private Transform shockWaveStartPos;
    [SerializeField] private Transform pushOrigin;
    private BreakHandle _breakHandle;

    /// <summary>
    /// Set on the first effect and cleared only in OnDespawned, so each pooled lifetime plays the
    /// effect at most once per client.
    /// </summary>
    private bool _isDestroyed;

    public ShockWaveItem Data { set; get; }

    private void Awake()
    {
        _breakHandle = GetComponent<BreakHandle>();
    }

    private void OnDrawGizmosSelected()
    {
        // Any exception, such as an unassigned transform or Data, is swallowed, so the gizmo is
        // simply skipped.
        try
        {
            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere(shockWaveStartPos.position, Data.Radius);
        }
        catch
        {
        }
    }

    [Command(requiresAuthority = false)]
    public void CmdShockWave(Entity attacker)
    {
        RpcCreateEffect();
        _breakHandle.OnBreak(new AttackEvent());
        var neaEntities = EntityManager.GetAttackTargetsInRange(Data.AttackTargetType, Data.Radius,
            transform.position);
        foreach (var neaEntity in neaEntities)
        {
            // Null entries and this object itself are never pushed.
            if (neaEntity == null || neaEntity.gameObject == gameObject)
                continue;
            neaEntity.TryGetComponent<LivingEntity>(out var livingEntity);
            if (livingEntity == null)
                continue;
            if (livingEntity.IsDead)
                continue;
            // Direction is computed in 2D from the push origin. For a target at (3, 4) with the
            // origin at (0, 0) and Force 2, direction is (0.6, 0.8) and the destination is the
            // target position plus (1.2, 1.6, 0).
            var direction = ((Vector2)livingEntity.transform.position - (Vector2)pushOrigin.position).normalized;
            var destination = livingEntity.transform.position + (Vector3)(direction * Data.Force);
            livingEntity.ThrowToPoint(destination, 0.5f, 6f);
        }
    }

    [ClientRpc]
    private void RpcCreateEffect()
    {
        if (_isDestroyed)
            return;
        _isDestroyed = true;
        EffectManager.Instance.CreateEffect(Data.EffectPrefab, shockWaveStartPos.position, Quaternion.identity);
        SoundManager.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Explosion,
            Volume = 1f,
            MinDistance = 0.5f,
            Position = shockWaveStartPos.position
        });
    }

    /// <summary>
    /// Nothing needs resetting on spawn; the effect flag is cleared on despawn instead.
    /// </summary>
    public void OnSpawned()
    {
    }

    public void OnDespawned()
    {
        _isDestroyed = false;
    }
}
