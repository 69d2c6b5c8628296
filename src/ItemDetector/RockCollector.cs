/*
 * Collects rocks into a one-stack session like the ore collector, but with a NotNow switch that
 * pauses collection and with no session end of its own. CollectItem raises the ground-resource
 * event and lets the session accept the item. When isDestroyItem is set it then notifies clients
 * and removes the item. SetAmount and GetAmount work on the first collected slot.
 */
namespace ItemDetector
{
    using Mirror;
    using R3;
    using UnityEngine;

    public class RockCollector : ItemCollector
    {
        [SerializeField]
        private bool ignoreWithoutPreviousHolder;

        /// <summary>
        /// While true, CollectItem returns before anything is recorded, and items stay where they
        /// are.
        /// </summary>
        public bool NotNow = false;

        public int NeededAmount
        {
            get
            {
                // Needed 3 with 1 collected gives 2; slot 0 must exist, so a session must be
                // started.
                return Session.NeededItems[0].Amount - Session.CollectedItems[0].Amount;
            }
        }

        public void StartSession(int amount)
        {
            StartSession(new ItemStack[] { new ItemStack { Id = "Item_Rock", Amount = amount } });
        }

        protected override void TryCollectItem(Item item)
        {
            if (!item.IsGrounded)
            {
                return;
            }

            if (item.IsWillRemove)
            {
                return;
            }

            if (ignoreWithoutPreviousHolder && item.PrevHolder == null)
            {
                return;
            }

            CollectItem(item);
        }

        public void CollectItem(Item item)
        {
            if (!Session.IsAvailable)
            {
                return;
            }

            if (NotNow)
            {
                return;
            }

            if (item.PrevHolder != null)
            {
                GroundAddResourceItem.OnGroundAddResourceItem?.Invoke(item, item.PrevHolder.CurrentEntity);
            }

            // The item is removed only after the session accepts it, so a non-matching item is
            // left in place.
            if (!Session.TryCollectItem(item))
            {
                return;
            }

            OnItemCollect?.Invoke(item);

            // A completed session is never ended here. With isDestroyItem false, clients also get
            // no collected RPC and the item stays.
            if (!isDestroyItem)
            {
                return;
            }

            RpcOnCollectItemCollected(Session, item.Data.Id);
            item.RemoveImmediately();
        }

        [Server]
        public void SetAmount(int amount)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ItemDetector.RockCollector::SetAmount(System.Int32)' called when server was not active");
                return;
            }

            ItemCollectSession session = Session;
            if (session.CollectedItems == null || session.CollectedItems.Length == 0)
            {
                Debug.LogError("Session is not started");
                return;
            }



            // Overwrites only slot 0's count, then reassigns Session and notifies clients with
            // that slot's id.
            session.CollectedItems[0].Amount = amount;

            Session = session;
            RpcOnCollectItemCollected(Session, session.CollectedItems[0].Id);
            Debug.Log($"Set amount to {amount}");
        }

        /// <summary>
        /// Logs an error and returns 0 when no session has been started.
        /// </summary>
        public int GetAmount()
        {
            if (Session.CollectedItems == null || Session.CollectedItems.Length == 0)
            {
                Debug.LogError("Session is not started");
                return 0;
            }

            return Session.CollectedItems[0].Amount;
        }
    }

}
