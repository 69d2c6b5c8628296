/*
 * Item whose pickup raises a UnityEvent set up in the inspector; with isAvailableOnlyServer set,
 * only the server instance can be interacted with and run it, and ReleaseThis returns the item to
 * the pool from the server side.
 */
using UnityEngine;
using UnityEngine.Events;

namespace _02.Scripts.Entity.Item
{
    public class ItemEventProxy : ItemEventBehaviour
    {
        /// <summary>
        /// 연산 같은 경우는 서버에서만 가능하도록
        /// -> SkipTimerItem, AngelStatueItemEvent
        /// </summary>
        [SerializeField]
        private bool isAvailableOnlyServer;
        
        public UnityEvent onPickupEvent = new();
        
        public override void OnStartClient()
        {
            base.OnStartClient();
            // With the flag off every instance is interactable; with it on, only the one where
            // isServer is true.
            Item.IsInteractable = !isAvailableOnlyServer || isServer;
        }

        protected override void OnPickup(object sender, ItemEventArgs e)
        {
            if (isAvailableOnlyServer && !isServer) return;
            onPickupEvent?.Invoke();
        }

        /// <summary>
        /// 사라지는 연출 후 Release 시킴
        /// </summary>
        public void ReleaseThis()
        {
            // Pool release happens only on the server; on a client the call only logs a warning.
            if (isServer)
                NetworkPoolManager.Release(this);
            else
                Debug.LogWarning($"{nameof(ItemEventProxy)} can only be released on the server.");
        }
    }
}
