/*
 * Ends once the local player's item holder reports eating the configured target item. Start
 * requires the target and subscribes to the eat event, and end unsubscribes.
 */
using System;
using _02.Scripts.UI;
using UnityEngine;

namespace _02.Scripts.Tutorial
{
    public class EatTargetPhase : StringPhase
    {
        [SerializeField]
        public Item target;
        private ItemHolder _itemHolder;

        protected override void OnStartPhase()
        {
            // Throws before any subscription is made when no target is assigned.
            if (!target)
            {
                throw new NullReferenceException("target is null.");
            }

            _itemHolder = LocalPlayer.Player.ItemHolder;
            _itemHolder.OnEatEvent += OnEat;
        }

        private void OnEat(object sender, ItemEventArgs e)
        {
            // Compared by object identity, so eating a different item instance doesn't count.
            if (e.Item == target)
            {
                EndPhase();
            }
        }

        protected override void OnEndPhase()
        {
            if (_itemHolder != null)
            {
                _itemHolder.OnEatEvent -= OnEat;
            }
        }
    }
}
