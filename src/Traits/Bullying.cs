/*
 * Gives a player who is carrying another player a chance, on each smash, to drop a random item
 * from the carried player. The server subscribes to the item holder's hold, unhold and hold-change
 * events, which keep _isHoldingPlayer in step with whether the held item is an Item_Player. It
 * also subscribes to the smash event. A successful smash roll picks an entry from SpawnItemRatios,
 * SpawnItem turns the two weapon entries into a concrete weapon id, and DropItem spawns and tosses
 * that item before an RPC plays the effects on the clients.
 */
using System;
using Cysharp.Threading.Tasks;
using Data.Weapons;
using DG.Tweening;
using Items;
using CyvaVan;
using CyvaVan.Data;
using CyvaVan.Util;
using Mirror;
using UnityEngine;
using ZLinq;

namespace Traits
{
    public class Bullying : Trait
    {
        private readonly LazyAddressable<GameObject> _reinforceSuccessEffect = new("ReinforceSuccessEffect");
        private readonly LazyAddressable<GameObject> _reinforceEffect = new("ReinforceEffect");
        /// <summary>
        /// Probability handed to IsLucky on every smash, read from the first trait parameter.
        /// </summary>
        private float Chance => Data.Params[0];
        
        /// <summary>
        /// True while the held item's id is Item_Player; SpawnItem and DropItem both check it, so
        /// drops stop as soon as the carried player is released.
        /// </summary>
        private bool _isHoldingPlayer;

        /// <summary>
        /// Relative weights summing to 311; the ids Weapon and RandomWeapon are special cases
        /// resolved by SpawnItem rather than looked up directly.
        /// </summary>
        private static readonly SpawnItemRatio[] SpawnItemRatios =
        {
            new("Item_OreItem", 40),
            new("Item_BigHealPotion", 30),
            new("Item_SmallHealPotion", 50),
            new("Item_HealPotion", 40),
            new("Item_Armor", 30),
            new("Item_Bread", 50),
            new("Weapon", 50),
            new("RandomWeapon", 20),
            new("Item_LootTraitOrb_Epic", 1),
        };
        
        /// <summary>
        /// Rank weights for the RandomWeapon entry, 10 in total, so with no rank disabled Uncommon
        /// comes up half the time.
        /// </summary>
        private static readonly (WeaponRank rank, int weight)[] WeaponRankWeights =
        {
            (WeaponRank.Common, 1),
            (WeaponRank.Uncommon, 5),
            (WeaponRank.Rare, 3),
            (WeaponRank.Epic, 1)
        };

        protected override void OnCmdApply()
        {
            // Items are spawned and RPCs sent from the server, so only the server listens to these
            // events.
            if (!NetworkServer.active) return;

            Player.ItemHolder.OnClientHoldEvent += OnHoldItem;
            Player.ItemHolder.OnClientUnHoldEvent += OnUnholdItem;
            Player.ItemHolder.OnHoldItemChangedEvent += OnHoldItemChange;
            Player.Attack.OnSmashEvent += OnClientSmashPreProcess;
            
            // The events only report changes, so the holding state at the moment of applying must
            // be read once here.
            _isHoldingPlayer = Player.ItemHolder.HoldingItem != null && Player.ItemHolder.HoldingItem.Data.Id == "Item_Player";
        }

        private void OnClientSmashPreProcess()
        {
            if (_isHoldingPlayer && Player.Stat.IsLucky(Player, Chance))
            {
                this.TriggerActivateTrait();
                // The roll is on a 0 to 99 scale and each cumulative weight is rescaled with
                // integer division. With the total of 311, Item_OreItem covers rolls below
                // 4000/311 = 12. The last entry reaches 31100/311 = 100, so some entry is always
                // picked. The epic orb's previous cumulative 310 maps to 99, leaving it only roll
                // 99.
                int roll = UnityEngine.Random.Range(0, 100);
                int totalWeight = 0;
                foreach (var ratio in SpawnItemRatios)
                    totalWeight += ratio.Ratio;
                int accum = 0;
                foreach (var ratio in SpawnItemRatios)
                {
                    accum += ratio.Ratio;
                    if (roll < (accum * 100 / totalWeight))
                    {
                        SpawnItem(ratio.Id);
                        break;
                    }
                }
            }
        }
        
        private void SpawnItem(string id)
        {
            if (!_isHoldingPlayer) return;
            if (id == "Weapon")
            {
                var availableWeaponId = BadgeHolder.Instance.GetRandomAvailableWeaponId();
                DropItem(availableWeaponId);
            }
            else if (id == "RandomWeapon")
            {
                bool isDisableCommonWeapon = BadgeHolder.Instance.IsApplied<DisableCommonWeapon>();
                bool isDisableUncommonWeapon = BadgeHolder.Instance.IsApplied<DisableUncommonWeapon>();
                
                // Copied so that disabling ranks never alters the shared static table.
                int[] weights = new int[WeaponRankWeights.Length];
                for (int i = 0; i < WeaponRankWeights.Length; i++)
                    weights[i] = WeaponRankWeights[i].weight;
                    
                // A disabled rank hands its weight to the next rank up; the last rank, Epic, is
                // never shifted. With both Common and Uncommon disabled, 1,5,3,1 becomes 0,6,3,1
                // and then 0,0,9,1, so Rare wins 9 rolls out of 10.
                for (int i = 0; i < weights.Length - 1; i++)
                {
                    WeaponRank rank = WeaponRankWeights[i].rank;
                    if ((isDisableCommonWeapon && rank == WeaponRank.Common) || 
                        (isDisableUncommonWeapon && rank == WeaponRank.Uncommon))
                    {
                        weights[i + 1] += weights[i];
                        weights[i] = 0;
                    }
                }
                
                int totalWeight = 0;
                foreach (var w in weights)
                    totalWeight += w;
                    
                int roll = UnityEngine.Random.Range(0, totalWeight);
                // Fallback only; with a positive total, every roll below it lands in some nonzero
                // bucket.
                WeaponRank selectedRank = WeaponRankWeights[WeaponRankWeights.Length - 1].rank;
                int accum = 0;
                for (int i = 0; i < WeaponRankWeights.Length; i++)
                {
                    if (weights[i] == 0) continue;
                    accum += weights[i];
                    if (roll < accum)
                    {
                        selectedRank = WeaponRankWeights[i].rank;
                        break;
                    }
                }

                // Only in-game treasure weapons of the chosen rank qualify, and if there are none
                // nothing drops.
                var weaponData = Database.GetAll<global::Data.Weapons.Weapon>()
                    .AsValueEnumerable()
                    .Where(x => x.IsInGame && x.IsTreasure)
                    .Where(x => x.Rank == selectedRank)
                    .ToArray();
                    
                if (weaponData.Length == 0) return;
                var weapon = weaponData[UnityEngine.Random.Range(0, weaponData.Length)];
                DropItem(weapon.Id);
                return;
            }
            else
            {
                DropItem(id);
            }
        }
        
        private void DropItem(string id)
        {
            if (!_isHoldingPlayer) return;
            
            // The held item carries the carried player's Player component, and the drop starts
            // from that player's center, not the holder's.
            if (Player.ItemHolder.HoldingItem.TryGetComponent(out Player player))
            {
                var itemData = Database.Search<global::Data.Items.Item>(id);
                var item = itemData.Spawn(player.CenterPos, Quaternion.identity, itemData.TraitChance, ItemSpawnType.Trait);
                item.IsGrounded = false;
                
                // A 0.2-unit offset in a random direction, also used to place the effects where
                // the item leaves.
                var randomDirection = UnityEngine.Random.insideUnitCircle.normalized * 0.2f;
                NetworkSingleton<ItemManager>.Instance.RpcDrop(item, player.CenterPos, randomDirection, 1f, 8f);
                RpcPlayEffects(player.CenterPos + randomDirection);
            }
        }

        [ClientRpc]
        private void RpcPlayEffects(Vector3 pos)
        {
            NetworkSingleton<EffectManager>.Instance.CreateEffect(_reinforceEffect, pos);
            NetworkSingleton<EffectManager>.Instance.CreateEffect(_reinforceSuccessEffect, pos);
        }

        /// <summary>
        /// The hold and hold-change handlers both recompute from the new item; a null item counts
        /// as not holding a player.
        /// </summary>
        private void OnHoldItemChange(object sender, HoldItemChangedEventArgs e)
        {
            if (e.Item == null)
            {
                _isHoldingPlayer = false;
                return;
            }
            _isHoldingPlayer = e.Item.Data.Id == "Item_Player";
        }

        private void OnUnholdItem(object sender, ItemEventArgs e)
        {
            _isHoldingPlayer = false;
        }

        private void OnHoldItem(object sender, ItemEventArgs e)
        {
            if (e.Item == null)
            {
                _isHoldingPlayer = false;
                return;
            }
            _isHoldingPlayer = e.Item.Data.Id == "Item_Player";
        }

        protected override void OnCmdRemove()
        {
            if (!NetworkServer.active) return;

            Player.ItemHolder.OnClientHoldEvent -= OnHoldItem;
            Player.ItemHolder.OnClientUnHoldEvent -= OnUnholdItem;
            Player.ItemHolder.OnHoldItemChangedEvent -= OnHoldItemChange;
            // Reset so a later apply starts from the fresh check in OnCmdApply.
            _isHoldingPlayer = false;
            Player.Attack.OnSmashEvent -= OnClientSmashPreProcess;
        }
    }
}
