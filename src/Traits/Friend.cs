/*
 * On the server, every item the player finishes eating triggers the trait and spawns one
 * Entity_ProjectileFriend_139 entity for the player through FriendHelper.
 */
using Mirror;
using Helpers;

namespace Traits;

public class Friend : Trait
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
        FriendHelper.SpawnFriend(Player, "Entity_ProjectileFriend_139");
    }

    protected override void OnRpcRemove()
    {
        Player.ItemHolder.OnEatEvent -= OnEatEvent;
    }
}
