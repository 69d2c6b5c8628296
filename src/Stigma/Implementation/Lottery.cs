/*
 * When a player lets go of an item, may turn it into an ore item once it comes to rest on the
 * ground. OnRpcApply hooks OnPlayerUnhold on every player's ItemHolder. On the server, that
 * handler waits either for the item's fall to finish or for its grounded event. ConvertItem then
 * spawns an ore carrying the original's non-Instant traits and removes the original. _pendingItems
 * ties these steps together, and picking the item up again before conversion cancels it.
 */
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

namespace Stigma.Implementation
{
    using System.Collections.Generic;
    using System.Linq;
    using Data;
    using CyvaVan.Data;
    using Traits;
    
    public class Lottery : Stigma<bool>
    {
        protected override string UpgradeId => "Stigma_Lottery";
        protected override bool InitialState => false;
        protected override bool ConditionObjective(bool state) => state;
        
        private float LuckChance => Data.Params[1];
        
        protected override void OnRpcApply()
        {
            foreach (var playerController in PlayerManager.Players)
            {
                playerController.Player.ItemHolder.OnClientUnHoldEvent += OnPlayerUnhold;
            }
        }
        
        /// <summary>
        /// Holds the items waiting for conversion. OnPlayerUnhold uses it to skip repeat
        /// registrations. WaitAndConvert gives up on any item no longer in it, which happens after
        /// a pick-up or after OnRpcRemove clears the set.
        /// </summary>
        private readonly HashSet<Item> _pendingItems = new();
    
        private void OnPlayerUnhold(object sender, ItemEventArgs e)
        {
            if(!NetworkServer.active)
                return;
            
            if(e.Item.IsWillRemove)
                return;
            
            if (e.Item.Data.Interaction.IsImmediatelyChangeable == false)
                return;
            
            var player = e.ItemHolder.CurrentEntity as Player;
            if (player == null)
                return;

            var item = e.Item;

            if (item.Data.Id == "Item_OreItem")
                return;

            if(_pendingItems.Contains(item))
                return;

            // A lucky roll against Params[1] leaves the item as it is.
            if (player.Stat.IsLucky(player, LuckChance))
                return;
            
            _pendingItems.Add(item);
            // If the item is held again before conversion, OnItemHeld runs and takes it out of the
            // pending set.
            item.OnServerHoldEvent += OnItemHeld;

            if (item.IsGrounded)
            {
                // The sprite's remaining height above its rest offset, clamped to zero, sets the
                // wait at 0.25 seconds per unit, so a height of 2 gives 0.5 seconds.
                var offsetY = item.itemSpriteTransform.localPosition.y - item.itemSpriteTransformOffset.y;
                if (offsetY < 0)
                    offsetY = 0;
                    
                var fallDuration = offsetY * 0.25f;

                WaitAndConvert(item, fallDuration).Forget();
            }
            else
            {
                item.OnGroundedEvent += OnItemGrounded;
            }
        }

        private async UniTaskVoid WaitAndConvert(Item item, float duration)
        {
            await UniTask.WaitForSeconds(duration, cancellationToken: item.destroyCancellationToken);
            
            if (!_pendingItems.Contains(item))
                return;

            CleanupCallbacks(item);

            if (!item || item.IsWillRemove)
                return;

            ConvertItem(item);
        }

        private void OnItemGrounded(object sender, ItemEventArgs e)
        {
            if (sender is not Item item)
                return;
            
            CleanupCallbacks(item);
            
            if (item.IsWillRemove)
                return;

            ConvertItem(item);

            // Only the grounded-event path credits the previous holder: one Mine score for the
            // conversion plus one for each extra ore.
            var p = e.Item.PrevHolder?.CurrentEntity as Player;
            if (p != null)
            {
                GameStatistic.AddScore(p, StatisticType.Mine, 1f);
                
                // Random.Range(1,4) yields 1 to 3, and the loop starts at 1, so 0 to 2 extra ores
                // are dropped.
                var additionalCount = Random.Range(1, 4);
                
                for(int i = 1; i < additionalCount; i++)
                {
                    // With the Miner trait, traitChance is i % Random.Range(1,3), where the
                    // divisor is 1 or 2. For i = 1 this gives 0 or 1, and for i = 2 it is always
                    // 0. Without the trait it is 0.
                    var extraOre = new Tutorials.RewordItem
                    {
                        id = "Item_OreItem",
                        count = 1,
                        traitChance = p.TraitHolder.IsHaveTrait("Trait_Miner", true) ? i % Random.Range(1, 3) : 0
                    };
                    GameStatistic.AddScore(p, StatisticType.Mine, 1f);
                    NetworkSingleton<ItemManager>.Instance.DropItem(extraOre, item.transform.position, 
                                                                    0.3f, null, ItemSpawnType.Trait);
                }
            }
        }

        private void OnItemHeld(object sender, ItemEventArgs e)
        {
            if (sender is not Item item)
                return;
            
            CleanupCallbacks(item);
        }

        private void CleanupCallbacks(Item item)
        {
            _pendingItems.Remove(item);
            item.OnGroundedEvent -= OnItemGrounded;
            item.OnServerHoldEvent -= OnItemHeld;
        }

        private void ConvertItem(Item item)
        {
            if(!NetworkServer.active)
                return;
            var oreItemData = Database.Search<Data.Items.Item>("Item_OreItem");
            var oreItem = oreItemData.Spawn(item.transform.position, Quaternion.identity, float.NaN, ItemSpawnType.Drop);

            // Trait data is collected first. Null and Instant-rank traits are not carried over,
            // and each kept one is built as a new trait through TraitManager.
            var existingTraits = item.TraitInitializers.Select(x => x.Trait == null ? null : x.Trait.Data).ToList();

            foreach (var traitData in existingTraits)
            {
                if (traitData != null)
                {
                    if(traitData.Rank == Rank.Instant)
                        continue;
                    
                    var newTrait = TraitManager.CreateTrait(traitData);
                    oreItem.AddTrait(newTrait);
                }
            }

            item.Drop();
            item.Remove();
        }

        protected override void OnRpcRemove()
        {
            // Only the handlers are detached here. Conversion tasks that are already waiting
            // return once they find the set empty.
            foreach (var item in _pendingItems)
            {
                item.OnGroundedEvent -= OnItemGrounded;
                item.OnServerHoldEvent -= OnItemHeld;
            }
            
            _pendingItems.Clear();
            
            foreach (var playerController in PlayerManager.Players)
            {
                playerController.Player.ItemHolder.OnClientUnHoldEvent -= OnPlayerUnhold;
            }
        }
    }
}
