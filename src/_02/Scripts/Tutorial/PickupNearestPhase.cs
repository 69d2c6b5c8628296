/*
 * Points the UI at the nearest ore item on the ground and ends on the first pickup the local
 * player makes. From start on, every frame replaces target with the closest item whose id is
 * "Item_OreItem", so the serialized target only has to exist at start.
 */
using System;
using _02.Scripts.UI;
using ZLinq;

namespace _02.Scripts.Tutorial
{
    public class PickupNearestPhase : StringPhase, ITargetTransformPhase, IUIPhase
    {
        [UnityEngine.SerializeField]
        public Item target;
        private ItemHolder _itemHolder;
        public UnityEngine.Transform TargetTransform => target?.itemSpriteTransform;

        protected override void OnStartPhase()
        {
            if (!target)
            {
                throw new NullReferenceException("target is null.");
            }
            _itemHolder = LocalPlayer.Player.ItemHolder;
            _itemHolder.OnPickupEvent += OnPickup;
        }

        private void Update()
        {
            if (!_itemHolder)
            {
                return;
            }
            // Squared 2D distances are enough for ordering. When no such item exists,
            // FirstOrDefault sets target to null and TargetTransform returns null.
            target = ItemManager
                .Items
                .Where(x => x.id == "Item_OreItem")
                .OrderBy(x => UnityEngine.Vector2.SqrMagnitude(x.transform.position - _itemHolder.transform.position))
                .FirstOrDefault();
        }

        private void OnPickup(object sender, ItemEventArgs e)
        {
            // Any pickup ends the phase, whatever item was picked up.
            EndPhase();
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
