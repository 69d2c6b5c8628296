/*
 * Lets derived badges react when a player eats ore. Applying the badge on the RPC side hooks the
 * eat event of each player listed at that moment. Each eat whose item id is "Item_OreItem" goes to
 * OnEatOre, which does nothing until a derived badge overrides it.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;
#pragma warning disable CS0108 // Member hides inherited member; missing new keyword
#pragma warning disable CS0109 // Member does not hide an accessible member; new keyword is not required
namespace Badges
{
    public abstract class EatOreBadge : Badge
    {
        protected float Factor => Data.Params[0];

        protected override void OnRpcApply()
        {
            foreach (var player in PlayerManager.Players.ToArray())
            {
                player.Player.ItemHolder.OnEatEvent += OnEatEvent;
            }
        }
        private void OnEatEvent(object sender, ItemEventArgs e)
        {
            if (e.Item == null)
                return;
            switch (e.Item.Data.Id)
            {
                case "Item_OreItem":
                    // The `as` cast hands null to OnEatOre when the eater is not a Player.
                    OnEatOre(e.ItemHolder.CurrentEntity as Player);
                    break;
            }
        }

        protected virtual void OnEatOre(Player player)
        {
            
        }
    }
}
