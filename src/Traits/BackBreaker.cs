/*
 * Spawns a BackBreakAttacker for hits the player takes and, as a dark trait, counts damage dealt
 * to Daddy as mission progress. The server hooks the damage preprocessor, so it also halves the
 * hit the player takes. Clients only react to damage already taken, spawning their own attacker.
 * Progress comes from this player's direct hits on Daddy and, for permanent traits, from damage
 * reported by spawned attackers.
 */
using CyvaVan.Util;
using Mirror;
using Traits;
using UnityEngine;

namespace Traits
{
public class BackBreaker : DarkTrait<float>
{
    protected override float InitialState => 0f;

    protected override bool MissionObjective(float state)
    {
        return state >= EvolutionData.Params[0];
    }

    protected override void GetNormalizedMissionProgress(float state)
    {
        MissionProgress.Value = state / EvolutionData.Params[0];
    }
    
    private static readonly LazyResource<BackBreakAttacker> BackBreakAttacker =
        new("Prefab/TraitEffect/BackBreaker/BackBreakAttacker");
    
    protected override void OnRpcApply()
    {
        if (Player == null) return;
        

        if (NetworkServer.active)
        {
            Player.TakeDamagePreProcessor.AddPreProcessor(OnClientProcessor);
        }
        else
        {
            Player.OnClientDamageTaken += OnClientProcessor;
        }

        if (NetworkServer.active)
        {
            LivingEntityManager.OnServerDamageTaken += OnAttack;
        }
    }

    private void OnAttack(IDamageTaker taker, AttackEvent attackEvent)
    {
        // BackBreak and Shared damage are skipped, so these kinds neither add progress here nor,
        // in OnClientProcessor, spawn further attackers.
        if (attackEvent.damageType.HasFlagNonAlloc(DamageType.BackBreak) || attackEvent.damageType.HasFlagNonAlloc(DamageType.Shared))
        {
            return;
        }
        if (PlayerManager.Daddy.IsDead)
        {
            return;
        }
        if (attackEvent.attacker == Player && attackEvent.target == PlayerManager.Daddy)
        {
            MissionState += attackEvent.damage;
        }
    }

    private void OnClientProcessor(AttackEvent e)
    {
        if (e.damageType.HasFlagNonAlloc(DamageType.BackBreak) || e.damageType.HasFlagNonAlloc(DamageType.Shared))
        {
            return;
        }

        if (PlayerManager.Daddy.IsDead)
        {
            return;
        }
        this.TriggerActivateTrait();
        if (Player == null)
        {
            return;
        }
        var backBreakAttacker = BackBreakAttacker.Value.Get(Player.transform.position);
        if (NetworkServer.active)
        {
            // Halving happens in the preprocessor, so the player takes half and the attacker
            // carries the same half. For example, 7 becomes 3.5, and 1.5 becomes 0.75, which is
            // then raised to 1.
            e.damage *= 0.5f;
            if (e.damage <= 1f)
            {
                e.damage = 1f;
            }
        }

        // On clients the damage is passed on without halving.
        backBreakAttacker.Initialize(Player, e.damage);
        if (TraitType == TraitType.Permanent)
        {
            backBreakAttacker.OnAttackDaddy += OnAttackDaddy;
        }
    }

    private void OnAttackDaddy(float damage, BackBreakAttacker backBreakAttacker)
    {
        if (NetworkServer.active)
        {
            MissionState += damage;
        }

        // Unsubscribes after the first report so each attacker adds progress only once.
        backBreakAttacker.OnAttackDaddy -= OnAttackDaddy;
    }

    protected override void OnRpcRemove()
    {
        if (NetworkServer.active)
        {
            LivingEntityManager.OnServerDamageTaken -= OnAttack;
        }

        if (Player == null) return;

        if (NetworkServer.active)
        {
            Player.TakeDamagePreProcessor.RemovePreProcessor(OnClientProcessor);
        }
        else
        {
            Player.OnClientDamageTaken -= OnClientProcessor;
        }
    }
}
}
