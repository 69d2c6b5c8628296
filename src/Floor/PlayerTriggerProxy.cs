/*
 * Forwards player trigger contacts from the server to every client as UnityEvents carrying the
 * Player. Only the server inspects colliders and looks up the Player in the collider's parents;
 * entering players in the Production state are ignored, while exits are always relayed.
 */
using Mirror;
using UnityEngine;
using UnityEngine.Events;

namespace Floor
{
    public class PlayerTriggerProxy : NetworkBehaviour
    {
        public UnityEvent<Player> onPlayerCollisionEnter = new();

        public UnityEvent<Player> onPlayerCollisionExit = new();

        private void OnTriggerEnter2D(Collider2D other)
        {
            if (!isServer)
                return;

            var player = other.gameObject.GetComponentInParent<Player>();

            // Exit has no such check, so a Production player leaving still raises
            // onPlayerCollisionExit.
            if (player != null && player.State.HasState(PlayerState.Production))
                return;

            if (player != null)
                RpcOnPlayerCollisionEnter(player);
        }

        /// <summary>
        /// Lets server code raise the enter event without a collision; clients then receive a null
        /// Player, so listeners must accept null.
        /// </summary>
        public void OnPlayerCollisionEnter()
        {
            if (!isServer)
                return;

            RpcOnPlayerCollisionEnter(null);
        }

        [ClientRpc]
        private void RpcOnPlayerCollisionEnter(Player player)
        {
            onPlayerCollisionEnter.Invoke(player);
        }

        private void OnTriggerExit2D(Collider2D other)
        {
            if (!isServer)
                return;

            var player = other.gameObject.GetComponentInParent<Player>();

            if (player != null)
                RpcOnPlayerCollisionExit(player);
        }

        [ClientRpc]
        private void RpcOnPlayerCollisionExit(Player player)
        {
            onPlayerCollisionExit.Invoke(player);
        }
    }
}
