/*
 * When the player eats an explosive item, the server drops one ore item at the player's feet and
 * adds 1 to the player's mine score. The handler is attached to the item holder's eat event on
 * apply and detached on remove.
 */
using System;
using Mirror;
using PlayerState = global::PlayerState;

namespace Traits
{
    public class BombEater : Trait
    {
        protected override void OnRpcApply()
        {
            if (Player == null)
                return;

            Player.ItemHolder.OnEatEvent += OnEat;
        }

        void OnEat(object sender, ItemEventArgs e)
        {
            if (!NetworkServer.active)
                return;

            if (Player == null)
                return;

            if (Owner == null)
                return;

            if (e.Item.Data.Type != global::Data.ItemType.Explosive)
                return;

            TriggerActivateTraitServer(false);

            Tutorials.RewordItem rewordItem;
            // An owner with the miner trait gets a 50% chance that the ore carries a trait chance,
            // because the integer Range(1, 3) yields only 1 or 2.
            if (Owner.IsHaveTrait("Trait_Miner"))
                rewordItem = new Tutorials.RewordItem
                    { id = "Item_OreItem", count = 1, traitChance = UnityEngine.Random.Range(1, 3) == 1 ? 1 : 0 };
            else
                rewordItem = new Tutorials.RewordItem { id = "Item_OreItem", count = 1, traitChance = 0 };

            GameStatistic.AddScore(Player,StatisticType.Mine,1);

            NetworkSingleton<ItemManager>.Instance.DropItem(
                rewordItem,
                Player.PlayerFootTransform.position,
                0.3f,
                null,
                ItemSpawnType.Trait);
        }

        protected override void OnRpcRemove()
        {
            if (Player == null)
                return;

            Player.ItemHolder.OnEatEvent -= OnEat;
        }
    }
}
