/*
 * On the server, adds an extra batch of Count ore whenever the owning player breaks an ore item or
 * ore flower, and scores that batch as mining. The handler is inserted into both drop processors
 * on apply and removed from both on remove; clients do neither.
 */
using Hit;
using InGameEvent.Item;
using Mirror;
using Scripts.Util;
using UnityEngine;

namespace Traits
{
    public class DoubleGem : Trait
    {
        /// <summary>
        /// Rounds the second parameter, so 2.6 gives 3 extra ore.
        /// </summary>
        int Count => Mathf.RoundToInt(Data.Params[1]);
        protected override void OnRpcApply()
        {
            if (NetworkServer.active is false) return;
            InGameEvent.Item.OreItem.DropHandleProcessor.Add(OnOreDropHandle);
            OreFlower.DropHandleProcessor.Add(OnOreDropHandle);
        }

        private void OnOreDropHandle(Entity entity, AttackEvent args, System.Action<Entity, AttackEvent> next)
        {
            // Runs the normal drop first, so the extra ore comes on top of it rather than
            // replacing it.
            next.Invoke(entity, args);
            if(args.attacker != Player) return;
            if (!Player) return;
            IOreDropper dropper = null;
            if(entity.TryGetComponent(out InGameEvent.Item.OreItem oreItem))
            {
                dropper = oreItem;
            }
            else if(entity.TryGetComponent(out OreFlower oreFlower))
            {
                dropper = oreFlower;
            }
            
            if (dropper == null) return;
            
            dropper.DropOre(Player, 0,  Count);
            this.TriggerActivateTraitServer();
            GameStatistic.AddScore(Player, StatisticType.Mine, Count);
        }

        protected override void OnRpcRemove()
        {
            if (NetworkServer.active is false) return;
            InGameEvent.Item.OreItem.DropHandleProcessor.Remove(OnOreDropHandle);
            OreFlower.DropHandleProcessor.Remove(OnOreDropHandle);
        }
    }
}
