/*
 * On apply, lengthens the kick box along x by Amount and updates the kick animation distance; on
 * remove, it undoes both. The server also raises the maximum number of targets one kick can hit by
 * AttackableCount. Each kick triggers the trait.
 */
using Mirror;
using UnityEngine;
namespace Traits;

public class GomuGomuKick : Trait
{
    private float Amount => Data.Params[0];
    private float AttackableCount => Data.Params[1];

    protected override void OnRpcApply()
    {
        var player = Player;
        if (player is null)
        {
            return;
        }

        var kickSize = player.Kick.kickSize;
        kickSize.x += Amount;
        player.Kick.kickSize = kickSize;
        player.Attack.playerAnimation.SetKickDistance(kickSize.x);

        if (NetworkServer.active)
        {
            player.PlayerStat.MaxKickAttackableCount.AddStatModifier(new StatModifierAdditive(this,
                AttackableCount));
        }

        player.Kick.OnKickEvent += OnKick;
    }

    private void OnKick(Vector3 vector)
    {
        this.TriggerActivateTrait();
    }

    protected override void OnRpcRemove()
    {
        var player = Player;
        if (player is null)
        {
            return;
        }

        var kickSize = player.Kick.kickSize;
        // Subtracting the same Amount restores the size: 1.0 widened by 0.5 to 1.5 returns to 1.0.
        kickSize.x -= Amount;
        player.Kick.kickSize = kickSize;
        player.Attack.playerAnimation.SetKickDistance(kickSize.x);

        if (NetworkServer.active)
        {
            player.PlayerStat.MaxKickAttackableCount.RemoveStatModifierFromSource(this);
        }

        player.Kick.OnKickEvent -= OnKick;
    }
}
