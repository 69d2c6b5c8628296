/*
 * Held item that drops itself when the holding player rolls or enters the SuperKnockBack state.
 * OnHold subscribes to that player's roll RPC and state events, and both drop handlers and
 * OnUnHold remove those subscriptions while Item.Holder still names the player.
 */
using UnityEngine;

namespace _02.Scripts.Entity.Item
{
    /// <summary>
    /// 사용시 플레이어를 미끄러짐(회피) 상태로 만드는 아이템
    /// </summary>
    public class OnRollDropItem : ItemEventBehaviour
    {
        protected override void OnHold(object sender, ItemEventArgs e)
        {
            base.OnHold(sender, e);

            // Only players are watched; other holders get no subscriptions, so the item never
            // drops on its own for them.
            if (e.ItemHolder.CurrentEntity is not global::Player player) return;

            player.PlayerRoll.OnRpcRoll += OnRoll;
            player.State.OnPlayerStateChanged += OnStateChanged;
        }

        /// <summary>
        /// Unsubscribes before Drop so neither handler fires again for this holder.
        /// </summary>
        private void OnRoll(Vector3 direction)
        {
            // 들고있으면 드랍
            if (Item.Holder != null)
            {
                if (Item.Holder.CurrentEntity is global::Player player)
                {
                    player.PlayerRoll.OnRpcRoll -= OnRoll;
                    player.State.OnPlayerStateChanged -= OnStateChanged;
                }
            }
            Item.Drop();
        }
        
        private void OnStateChanged(PlayerState state)
        {
            // State changes without the SuperKnockBack flag are ignored.
            if(!state.HasFlagNonAlloc(PlayerState.SuperKnockBack)) return;
            // 들고있으면 드랍
            if (Item.Holder != null)
            {
                if (Item.Holder.CurrentEntity is global::Player player)
                {
                    player.PlayerRoll.OnRpcRoll -= OnRoll;
                    player.State.OnPlayerStateChanged -= OnStateChanged;
                }
            }
            Item.Drop();
        }

        /// <summary>
        /// Unsubscribes first, reading the player from Item.Holder, and only then runs the base
        /// handler.
        /// </summary>
        protected override void OnUnHold(object sender, ItemEventArgs e)
        {
            // 들고있으면 구독 해제
            if (Item.Holder != null)
            {
                if (Item.Holder.CurrentEntity is global::Player player)
                {
                    player.PlayerRoll.OnRpcRoll -= OnRoll;
                    player.State.OnPlayerStateChanged -= OnStateChanged;
                }
            }
            base.OnUnHold(sender, e);
        }
    }
}
