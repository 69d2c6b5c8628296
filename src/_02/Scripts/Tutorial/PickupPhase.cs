/*
 * Ends when the local player picks up the configured item, and exposes that item's sprite
 * transform for the tutorial UI marker. The pickup handler is attached on start and detached on
 * end.
 */
using System;
using _02.Scripts.UI;
using UnityEngine;

namespace _02.Scripts.Tutorial
{
    public class PickupPhase : StringPhase, ITargetTransformPhase, IUIPhase
    {
        [SerializeField]
        public Item target;
        private ItemHolder _itemHolder;
        public Transform TargetTransform => target?.itemSpriteTransform;

        protected override void OnStartPhase()
        {
            if (!target)
            {
                throw new NullReferenceException("target is null.");
            }
            _itemHolder = LocalPlayer.Player.ItemHolder;
            _itemHolder.OnPickupEvent += OnPickup;
        }

        private void OnPickup(object sender, ItemEventArgs e)
        {
            // Pickups of any other item are ignored.
            if (e.Item == target)
            {
                EndPhase();
            }
        }
        
        protected override void OnEndPhase()
        {
            if (_itemHolder != null)
            {
                _itemHolder.OnPickupEvent -= OnPickup;
            }
        }
    }
}
