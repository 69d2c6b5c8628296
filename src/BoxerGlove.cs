/*
 * While a player holds the item, it adds a MaxHitMultiplier modifier of 5 and listens to that
 * player's arc attack hits. Each hit plays a smash particle and throws every other living target
 * away from the player, over a distance shortened by the target's knock-back resistance. OnUnHold
 * undoes both, so hold and unhold must pair.
 */
using Attacks;
using CyvaVan.Util;
using UIs.IngameUis;
using UnityEngine;

public class BoxerGlove : ItemEventBehaviour
{
    /// <summary>
    /// The current holder, used for the throw direction; it is null when the item is not held.
    /// </summary>
    private Player Player;
    
    [SerializeField] private ParticleSystem _smashParticle;
    

    protected override void OnHold(object sender, ItemEventArgs e)
    {
        base.OnHold(sender, e);
        if (Item.Holder == null)
            return;
            
        if (Item.Holder.CurrentEntity is Player player)
        {
            if (player == null)
                return;

            // Subscribed on every hold; OnUnHold unsubscribes, so repeated holds without unholds
            // add duplicate handlers.
            player.Attack.ArcAttack.OnAttackHit += OnSmashHitted;
            Player = player;
            player.PlayerStat.MaxHitMultiplier.AddStatModifier(new StatModifierMultiplicative(this, 5f, StatOrderType.Additive));
        }
    }

    protected override void OnUnHold(object sender, ItemEventArgs e)
    {
        base.OnUnHold(sender, e);
        if (Item.Holder == null)
            return;
            
        if (Item.Holder.CurrentEntity is Player player)
        {
            if (player == null)
                return;
            
            player.Attack.ArcAttack.OnAttackHit -= OnSmashHitted;
            Player = null;
            player.PlayerStat.MaxHitMultiplier.RemoveStatModifierFromSource(this);
            
        }
    }

    private void OnSmashHitted(HitInfo hitInfo)
    {
        if (hitInfo.Targets == null)
            return;
        // Hits that arrive after unhold are ignored.
        if (Player == null)
            return;

        _smashParticle.Play();
        
        foreach (var target in hitInfo.Targets)
        {
            if (target == null)
                continue;
            
            // The holder is never thrown by its own smash.
            if (target is LivingEntity livingTarget && livingTarget != Player)
            {
                Vector3 direction = (livingTarget.transform.position - Player.transform.position).normalized;
                // Distance is (1 - resistance) * 10: resistance 0 throws 10 units, 0.4 throws 6,
                // and 1 leaves the target in place.
                float resistance = 1f - livingTarget.Stat.KnockBackResistance.Value;
                livingTarget.ThrowToPoint(livingTarget.transform.position + resistance * 10f * direction, 0.3f,10f, true, 0);
            }
        }
    }
}
