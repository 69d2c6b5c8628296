/*
 * Gives thrown weapons a chance to gain a trait where they land. When the player throws a weapon
 * that has no trait, the item is watched until it is grounded, or on each Skimming bounce, and a
 * luck check that grows with distance from the player is rolled. On success the item's trait
 * initializers are cleared and its TraitSelector adds a new trait. The handlers are local
 * functions that share the captured item and Skimming trait, and picking up, attaching or removing
 * the item drops the landing and bounce listeners.
 */
using System;
using System.Linq;
using Data;
using InGameEvent.NPCText;
using Items;
using CyvaVan.Util;
using CyvaVan.Util.Preset;
using Mirror;
using UnityEngine;
using ZLinq;
using Random = UnityEngine.Random;

namespace Traits
{
    public class ThrowReinforce : Trait
    {
        private float Chance => Data.Params[0];

        protected override void OnCmdApply()
        {
            base.OnCmdApply();
            
            if (Player == null)
                return;
            
            Player.ItemHolder.OnThrowEvent += OnThrowEvent;
        }
        protected override void OnCmdRemove()
        {
            base.OnCmdRemove();
            
            if (Player == null)
                return;
            
            Player.ItemHolder.OnThrowEvent -= OnThrowEvent;
        }
        
        private void OnThrowEvent(object sender, ThrowItemEventArgs e)
        {
            if (Player == null)
                return;
            
            if (e.Item.Data.Type != ItemType.Weapon)
                return;
            
            if (e.Item.IsHaveTrait)
                return;

            var item = e.Item;
            
            // Looked up once per throw, so a Skimming trait gained after the throw is not used for
            // this item.
            var skimming = Player.TraitHolder.Traits.FirstOrDefault(t => t is Skimming) as Skimming;

            OnAttachItem(item);
            // Landing gives a single attempt, because OnGrounded unsubscribes itself first.
            item.OnGroundedEvent += OnGrounded;
            
            if (skimming != null)
            {
                // Bounce events arrive for any item, so OnBounce filters on this item.
                skimming.OnBounceEvent += OnBounce;
            }
            
            return;

            void OnAttachItem(Item item)
            {
                item.OnPickupEvent -= Event;
                item.OnAttachEvent -= Event;
                item.OnRemoveEvent -= Event;
                
                item.OnPickupEvent += Event;
                item.OnAttachEvent += Event;
                item.OnRemoveEvent += Event;

                return;
                void Event(object s, ItemEventArgs a)
                {
                    OnDetachItem(item);
                }
            }

            void OnDetachItem(Item item)
            {
                item.OnGroundedEvent -= OnGrounded;
            
                if (skimming != null)
                {
                    skimming.OnBounceEvent -= OnBounce;
                }
            }
            
            void ForceRemoveListener(Item item)
            {
                item.OnGroundedEvent -= OnGrounded;
                
                if (skimming != null)
                {
                    skimming.OnBounceEvent -= OnBounce;
                }
                
                OnAttachItem(item);
            }

            void TryReinforce(Item item, Vector3 playerPos)
            {
                if (!NetworkServer.active)
                    return;

                // Unity's overloaded == is true once the trait component is destroyed, which can
                // happen between the throw and the landing.
                if (this == null)
                    return;
                
                if (item == null)
                    return;
                
                if (Player == null)
                    return;
                
                // The attempt effect plays before the luck roll, whether or not the roll succeeds.
                RpcPlayReinforceEffect(item.transform.position);
                
                var distance = Vector3.Distance(item.transform.position, playerPos);
                // Distance is clamped to at least 1, e.g. Chance 0.01 at distance 4 passes 0.01 *
                // 4 * 15 = 0.6 to IsLucky, while a drop at the feet passes 0.15.
                distance = Mathf.Max(distance, 1f);
                var luckyStat = Chance * distance * 15f;
                
                this.TriggerActivateTrait();
                
                if (!Player.Stat.IsLucky(Player, luckyStat))
                    return;
                
                // Drops the landing and bounce listeners so later bounces do not roll again, then
                // attaches the pickup, attach and remove handlers again.
                ForceRemoveListener(item);
                
                NetworkSingleton<NPCTextManager>.Instance.CreateNPCText(
                    item.transform.position, new LanguageNetworkString("Script_ReinforceSuccess"),
                    2, NPCTextType.Shout
                );
                
                if (item.TryGetComponent(out TraitSelector traitSelector))
                {
                    // Existing initializers are cleared before AddTrait, and the success effect
                    // only plays when the item has a TraitSelector.
                    item.TraitInitializers.Clear();
                    traitSelector.AddTrait();
                    
                    RpcPlayReinforceSuccessEffect(item.transform.position);
                }
            }

            void OnGrounded(object sender, ItemEventArgs e)
            {
                item.OnGroundedEvent -= OnGrounded;
                
                // Distance is measured to where the player stands at landing time, not where the
                // throw started.
                TryReinforce(e.Item, Player.transform.position);
            }

            void OnBounce(object sender, SkimmingBounceEventArgs e)
            {
                if (e.Item != item)
                    return;
                
                TryReinforce(e.Item, Player.transform.position);
                
                // After the last bounce the listeners are dropped, so the following landing does
                // not roll again.
                if (e.IsLastBounce)
                {
                    OnDetachItem(item);
                }
            }
        }
        
        private readonly LazyAddressable<GameObject> _reinforceEffect = new("ReinforceEffect");
        private readonly LazyAddressable<GameObject> _reinforceSuccessEffect = new("ReinforceSuccessEffect");
        
        [ClientRpc]
        private void RpcPlayReinforceEffect(Vector3 position)
        {
            NetworkSingleton<EffectManager>.Instance.CreateEffect(_reinforceEffect.Value, position);
        }
            
        [ClientRpc]
        private void RpcPlayReinforceSuccessEffect(Vector3 position)
        {
            NetworkSingleton<EffectManager>.Instance.CreateEffect(_reinforceSuccessEffect.Value, position);
        }

        public override bool Weaved()
        {
            return true;
        }
    }
}
