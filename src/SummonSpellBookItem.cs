/*
 * On eat, spawns pooled necromancy spawners around the holder, as many as FriendHelper's
 * multiplier gives, and initializes each with the player and a random monster id from the fixed
 * list.
 */
using Helpers;
using CyvaVan.Util;
using Mirror;
using Traits;
using UnityEngine;

public class SummonSpellBookItem : OnEatItemEvent
{
    protected override void OnEatEvent(ItemEventArgs itemEventArgs)
    {
        var player = Item.Holder.CurrentEntity as Player;
        var enemyNum = FriendHelper.GetFriendCountMultiplier(player);
        for (int i = 0; i < enemyNum; i++)
        {
            // Each spawner lands at a random point within one unit of the player.
            var position = (Vector2)player.transform.position + Random.insideUnitCircle;
            var necromancySpawner =
                NetworkPoolManager.Get<Traits.NecromancySpawner>(NecromancySpawner.Value, position,
                    Quaternion.identity);
            // The integer Random.Range excludes its upper bound, so indices run from 0 to 2.
            var randomMonsterId = _randomMonsterIds[Random.Range(0, _randomMonsterIds.Length)];
            necromancySpawner.Initialize(randomMonsterId,15, 1.2f, player);
        }
    }
    
    private readonly string[] _randomMonsterIds =
    {
        "Entity_MeleeMonster_03",
        "Entity_ProjectileMonster_04",
        "Entity_MiniMonster_32"
        
    };
    private static readonly LazyResource<Traits.NecromancySpawner> NecromancySpawner = new("Network/Traits/Necromancy/NecromancySpawner");

}
