/*
 * Trait whose effect is on only while the player's hand is empty. On apply it equips at once if
 * nothing is held. A pickup then unequips, while drop, throw and eat equip again. Remove detaches
 * the four item-holder handlers.
 */
namespace Traits
{
    public abstract class HandTrait : Trait
    {
        protected abstract void OnEquipHand();
        protected abstract void OnUnequipHand();

        protected override void OnRpcApply()
        {
            base.OnRpcApply();

            if (!Player.ItemHolder.IsHoldingItem)
                OnEquipHand();

            Player.ItemHolder.OnPickupEvent += OnItemPickedUp;
            Player.ItemHolder.OnClientDropEvent += OnHandEmptied;
            Player.ItemHolder.OnThrowEvent += OnHandEmptied;
            Player.ItemHolder.OnEatEvent += OnHandEmptied;
        }

        protected override void OnRpcRemove()
        {
            base.OnRpcRemove();

            Player.ItemHolder.OnThrowEvent -= OnHandEmptied;
            Player.ItemHolder.OnPickupEvent -= OnItemPickedUp;
            Player.ItemHolder.OnClientDropEvent -= OnHandEmptied;
            Player.ItemHolder.OnEatEvent -= OnHandEmptied;
        }

        /// <summary>
        /// Shared by the drop, throw and eat events, since each leaves the hand empty.
        /// </summary>
        private void OnHandEmptied(object o, ItemEventArgs itemEventArgs)
        {
            OnEquipHand();
        }

        private void OnItemPickedUp(object o, ItemEventArgs itemEventArgs)
        {
            OnUnequipHand();
        }
    }
}
