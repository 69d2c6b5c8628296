/*
 * On the server, when this player deals ranged damage to a living entity, each living, non-dead
 * attack target within Radius of that entity gets a poison stack of PoisonDuration; the player is
 * excluded. A client RPC then triggers the trait and plays a virus cloud at the hit point, using
 * the toxic variant when the owner has IsToxicPoison.
 */
using Mirror;
using UnityEngine;
using CyvaVan.Util;
using LastingEffects;

namespace Traits;

public class GasBomb : Trait
{
    /// <summary>
    /// Static, so the loaded effect is shared by all instances.
    /// </summary>
    private static readonly LazyAddressable<GameObject> ParticleSystem = new("VirusEffect");
    private static readonly LazyAddressable<GameObject> ToxicParticleSystem = new("ToxicVirusEffect");

    private float PoisonDuration => Data.Params[0];
    private float Radius => Data.Params[1];

    protected override void OnRpcApply()
    {
        // A static event not tied to this player, so the handler filters by attacker first.
        LivingEntityManager.OnServerDamageTaken += OnServerDamageTaken;
    }

    private void OnServerDamageTaken(IDamageTaker taker, AttackEvent attackEvent)
    {
        if (attackEvent.attacker != Player)
        {
            return;
        }

        if (attackEvent.target is not LivingEntity livingEntity)
        {
            return;
        }
        
        if (!attackEvent.damageType.HasAnyFlag(DamageType.Ranged))
        {
            return;
        }

        var entities = EntityManager.GetAttackTargetsInRange(
            Player.AttackTargets,
            Radius,
            livingEntity.transform.position,
            0.64f);

        foreach (var entity in entities)
        {
            if (entity is not LivingEntity needTargetEntity)
            {
                continue;
            }

            if (Player == needTargetEntity)
            {
                continue;
            }

            if (needTargetEntity.IsDead)
            {
                continue;
            }

            var poison = new PoisonStackEffect(Player, PoisonDuration);
            needTargetEntity.LastingEffectHolder.Add(poison);
        }

        // Sent even when no entity was poisoned.
        RpcSpawnPoison(livingEntity.Center.position);
    }

    [ClientRpc]
    private void RpcSpawnPoison(Vector3 position)
    {
        if (!Owner)
        {
            return;
        }

        this.TriggerActivateTrait();

        var particle = Owner.IsToxicPoison ? ToxicParticleSystem.Value : ParticleSystem.Value;
        var effect = NetworkSingleton<EffectManager>.Instance.CreateEffect(
            particle, position, Quaternion.identity);
        // Sized to the radius, with y flattened by YRatio: a Radius of 2 gives a scale of (2, 2 ×
        // YRatio, 1).
        effect.transform.localScale = new Vector3(Radius, Radius * ExplosionManager.YRatio, 1);
    }

    protected override void OnRpcRemove()
    {
        LivingEntityManager.OnServerDamageTaken -= OnServerDamageTaken;
    }
}
