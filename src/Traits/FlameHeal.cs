/*
 * On the local player's client, heals the player by HealAmount after a successful luck roll
 * against Percent. The roll happens once a second while the player has active floor flames, and
 * again each time one of the player's own attacks with the Burn flag is processed. The update loop
 * ends with TraitCancellationToken, and the attack subscription is undone in OnRpcRemove.
 */
using Cysharp.Threading.Tasks;
using Helpers;
using UnityEngine;

namespace Traits;

public class FlameHeal : Trait
{
    /// <summary>
    /// Seconds since the last flame check.
    /// </summary>
    private float _timer;

    private float Percent => Data.Params[0];
    private float HealAmount => Data.Params[1];

    protected override void OnRpcApply()
    {
        Player.AttackPreProcessor.OnClientProcessed += OnProcessedDamage;
        // The loop stops when the trait's token is cancelled, so OnRpcRemove has no matching
        // unsubscribe for it.
        UpdateEventHelper.Create(OnUpdate, PlayerLoopTiming.Update, TraitCancellationToken);
    }

    private void OnUpdate()
    {
        if (!Player || !Player.isLocalPlayer)
        {
            return;
        }

        _timer += Time.deltaTime;

        if (_timer < 1f)
        {
            return;
        }
        // Reset to zero rather than reduced by one, so any overshoot is dropped: frames of 0.6 and
        // 0.7 seconds reach 1.3, and the next check is a full second later.
        _timer = 0f;

        if (!FloorEffectHelper.HasActiveFlames(Player))
        {
            return;
        }

        if (Player.Stat.IsLucky(Player, Percent))
        {
            this.TriggerActivateTrait();
            TakeHealExtension.TakeHeal(Player, new HealEvent(Player, HealAmount, HealEventTypes.DefaultHeal,
                true, true, true));
        }
    }

    private void OnProcessedDamage(AttackEvent attackEvent)
    {
        if (attackEvent.attacker != Player)
        {
            return;
        }

        if (!attackEvent.damageType.HasAnyFlag(DamageType.Burn))
        {
            return;
        }

        if (Player.Stat.IsLucky(Player, Percent))
        {
            this.TriggerActivateTrait();
            TakeHealExtension.TakeHeal(Player, new HealEvent(Player, HealAmount, HealEventTypes.DefaultHeal,
                true, true, true));
        }
    }

    protected override void OnRpcRemove()
    {
        Player.AttackPreProcessor.OnClientProcessed -= OnProcessedDamage;
    }
}
