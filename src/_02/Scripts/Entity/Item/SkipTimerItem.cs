/*
 * Item whose pickup is handled only on the server: it stops the time attack, passing true, and
 * releases itself to the network pool, so only the server-side instance is interactable.
 */
using UnityEngine;

namespace _02.Scripts.Entity.Item
{
    /// <summary>
    /// 타이머 단축 아이템
    /// </summary>
    public class SkipTimerItem : ItemEventBehaviour
    {

        public override void OnStartClient()
        {
            base.OnStartClient();
            Item.IsInteractable = isServer;
        }

        protected override void OnPickup(object sender, ItemEventArgs e)
        {
            if (!isServer) return;
            NetworkSingleton<TimeAttackUI>.Instance.StopTimeAttack(true);
            NetworkPoolManager.Release(this);
        }
    }
}
