/*
 * On the server, adds a handler to the drop chains of ore items and ore flowers so that this
 * player's hits can drop extra ore. For each hit, the handler either drops ore itself and stops
 * the chain, or passes the hit on to next unchanged.
 */
using System;
using Data;
using Data.Items;
using Helpers;
using CyvaVan.Data;
using Mirror;
using Scripts.Util;
using Unity.Mathematics;

namespace Traits
{
    public class Miner : Trait
    {
        private float TraitChance => Data.Params[0];

        protected override void OnRpcApply()
        {
            if(!NetworkServer.active) return;
            InGameEvent.Item.OreItem.DropHandleProcessor.Add(OnOreDropHandle);
            OreFlower.DropHandleProcessor.Add(OnOreDropHandle);
        }

        private void OnOreDropHandle(Entity entity, AttackEvent args, Action<Entity, AttackEvent> next)
        {
            if (args.attacker != Player)
            {
                next(entity, args);
                return;
            }

            // The chance is the ore item's TraitChance as a percent plus Params[0] scaled by luck:
            // 10 percent, 0.05 and multiplier 1 give 0.1 + 0.05 = 0.15.
            float traitChance = (Database.Search<Data.Items.Item>("Item_OreItem").TraitChance/ 100f) + (TraitChance * Player.Stat.LuckMultiplier);
            if (Player.Stat.IsLucky(Player, traitChance))
            {
                IOreDropper dropper = null;
                if (entity.TryGetComponent<InGameEvent.Item.OreItem>(out var item))
                {
                    dropper = item;
                }
                else if(entity.TryGetComponent<OreFlower>(out var flower))
                {
                    dropper = flower;
                }

                // Returning without calling next on success means the remaining handlers do not
                // run for this hit.
                if (dropper != null)
                {
                    dropper.DropOre(Player);
                    this.TriggerActivateTraitServer();
                    return;
                }
            }

            next(entity, args);
        }

        protected override void OnRpcRemove()
        {
            // Registration was server-only, so removal is server-only too.
            if(!NetworkServer.active) return;
            InGameEvent.Item.OreItem.DropHandleProcessor.Remove(OnOreDropHandle);
            OreFlower.DropHandleProcessor.Remove(OnOreDropHandle);
        }
    }
}
