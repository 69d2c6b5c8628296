/*
 * On the server, each finished eat triggers the trait and has FriendHelper spawn one
 * Entity_HealFriend_139 entity for the player.
 */
using Mirror;
using Helpers;

namespace Traits;

public class HealerFriend : Trait
{
    protected override void OnRpcApply()
    {
        Player.ItemHolder.OnEatEvent += OnEatEvent;
    }

    private void OnEatEvent(object sender, ItemEventArgs e)
    {
        if (!NetworkServer.active)
        {
            return;
        }

        this.TriggerActivateTraitServer();
        FriendHelper.SpawnFriend(Player, "Entity_HealFriend_139");
    }

    protected override void OnRpcRemove()
    {
        Player.ItemHolder.OnEatEvent -= OnEatEvent;
    }
}
