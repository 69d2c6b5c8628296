namespace Traits
{
    /// <summary>
    /// Calls OnEquipHand while the hand is empty and OnUnequipHand while an item is held.
    /// </summary>
    public abstract class HandTrait : Trait
    {
        protected abstract void OnEquipHand();
        protected abstract void OnUnequipHand();

        protected override void OnRpcApply()
        {
            base.OnRpcApply();

            // Sets the initial state, since the item events only fire on later changes.
            if (!Player.ItemHolder.IsHoldingItem)
                OnEquipHand();

            Player.ItemHolder.OnPickupEvent += ItemHolderOnOnHoldEvent;
            // Dropping, throwing and eating all empty the hand, so all three share the empty-hand
            // handler.
            Player.ItemHolder.OnClientDropEvent += ItemHolderOnClientOnClientUnHoldEvent;
            Player.ItemHolder.OnThrowEvent += ItemHolderOnClientOnClientUnHoldEvent;
            Player.ItemHolder.OnEatEvent += ItemHolderOnClientOnClientUnHoldEvent;
        }

        protected override void OnRpcRemove()
        {
            base.OnRpcRemove();

            Player.ItemHolder.OnThrowEvent -= ItemHolderOnClientOnClientUnHoldEvent;
            Player.ItemHolder.OnPickupEvent -= ItemHolderOnOnHoldEvent;
            Player.ItemHolder.OnClientDropEvent -= ItemHolderOnClientOnClientUnHoldEvent;
            Player.ItemHolder.OnEatEvent -= ItemHolderOnClientOnClientUnHoldEvent;
        }

        private void ItemHolderOnClientOnClientUnHoldEvent(object o, ItemEventArgs itemEventArgs)
        {
            OnEquipHand();
        }

        private void ItemHolderOnOnHoldEvent(object o, ItemEventArgs itemEventArgs)
        {
            OnUnequipHand();
        }
    }
}
