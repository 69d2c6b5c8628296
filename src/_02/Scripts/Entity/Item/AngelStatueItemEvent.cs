/*
 * Statue item whose pickup is handled only on the server: it shows the trait selection UI under a
 * fresh Ulid key and releases itself to the network pool, so only the server-side instance is made
 * interactable.
 */
using System;
using UnityEngine;

namespace _02.Scripts.Entity.Item
{
    /// <summary>
    /// 천사 장상 아이템
    /// </summary>
    public class AngelStatueItemEvent : StatueItemEvent
    {

        public override void OnStartClient()
        {
            base.OnStartClient();
            Item.IsInteractable = isServer;
        }

        protected override void OnPickup(object sender, ItemEventArgs e)
        {
            if (!isServer) return;
            NetworkSingleton<TraitSelectUI>.Instance.RpcShowUI(Ulid.NewUlid());
            NetworkPoolManager.Release(this);
        }
    }
}
