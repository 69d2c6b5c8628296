/*
 * While applied, ore items and ore flowers drop their ore a second time when broken: each client
 * inserts one handler into both drop-handling chains and removes it on removal. The state starts
 * false, and the objective is met only when the state becomes true.
 */
using InGameEvent.Item;
using System;
using UnityEngine;
using Scripts.Util;
using InGameEvent.LivingEntity;

namespace Stigma.Implementation
{
    public class DoubleOreEvent : Stigma<bool>
    {
        protected override string UpgradeId => "Stigma_DoubleOreEvent";
        protected override bool InitialState => false;

        protected override bool ConditionObjective(bool state)
        {
            return state;
        }

        protected override void OnRpcApply()
        {
            InGameEvent.Item.OreItem.DropHandleProcessor.Add(OnOreDropHandle);
            OreFlower.DropHandleProcessor.Add(OnOreDropHandle);
        }

        /// <summary>
        /// Runs the rest of the chain first so the normal drop happens, then calls DropOre once
        /// more on whichever dropper component the entity carries; entities with neither are left
        /// alone.
        /// </summary>
        private static void OnOreDropHandle(Entity entity, AttackEvent args, Action<Entity, AttackEvent> next)
        {
            next(entity, args);
            IOreDropper dropper = null;
            if (entity.TryGetComponent(out OreItem ore))
                dropper = ore;
            else if (entity.TryGetComponent(out OreFlower flower))
                dropper = flower;
            if (dropper is null)
                return;

            dropper?.DropOre(entity, 0f);
        }

        protected override void OnRpcRemove()
        {
            InGameEvent.Item.OreItem.DropHandleProcessor.Remove(OnOreDropHandle);
            OreFlower.DropHandleProcessor.Remove(OnOreDropHandle);
        }
    }
}
