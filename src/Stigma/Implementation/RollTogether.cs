/*
 * Makes one player's roll set off a roll for everyone, for a set number of days. On the server, a
 * handler on each player's server roll event rolls every AI-controlled player and sends a client
 * RPC naming the original roller. Each client then rolls its local player unless that player is
 * the roller. A one-second cooldown limits how often the group roll can fire. The handlers are
 * kept in a dictionary keyed by player, so removal can unsubscribe the exact delegates it added.
 */
using Cysharp.Threading.Tasks;
using Enums;
using Mirror;
using Mirror.RemoteCalls;
using ZLinq;
using System.Collections.Generic;
using UnityEngine;

namespace Stigma.Implementation
{
    public class RollTogether : DayFloorStigma
    {
        /// <summary>
        /// Each handler is a lambda that captures its player, so the delegate instance must be
        /// stored in order to unsubscribe it later.
        /// </summary>
        private Dictionary<Player, System.Action<Vector2>> _serverRollHandlers = new();
        /// <summary>
        /// Holds the Time.time of the last accepted group roll. It starts at 0, so rolls in the
        /// first second of game time are ignored.
        /// </summary>
        private float _lastGroupRollTime;

        protected override string UpgradeId => "Stigma_RollTogether";

        protected override int DurationInDays => (int)Data.Params[0];

        static RollTogether()
        {
            RemoteProcedureCalls.RegisterRpc(typeof(RollTogether),
                "System.Void Stigma.Implementation.RollTogether::RpcTriggerGroupRoll(Mirror.NetworkIdentity)",
                InvokeUserCode_RpcTriggerGroupRoll__NetworkIdentity);
        }

        protected override void OnCmdApply()
        {
            base.OnCmdApply();
            
            foreach (PlayerObjectController playerObjectController in PlayerManager.Players)
            {
                Player player = playerObjectController.Player;
                
                // The event's Vector2 argument is ignored; only the captured player is passed on.
                System.Action<Vector2> handler = _ => OnServerRollHandler(player);
                // The indexer replaces any earlier entry for the same player.
                _serverRollHandlers[player] = handler;
                player.PlayerRoll.OnServerRoll += handler;
            }
        }

        private void OnServerRollHandler(Player originalRoller)
        {
            // Any roll within one second of the last accepted one is dropped. For example, a roll
            // at 10.0 triggers the group, one at 10.6 does nothing, and one at 11.2 triggers
            // again.
            if (Time.time - _lastGroupRollTime < 1f)
            {
                return;
            }
            
            _lastGroupRollTime = Time.time;
            
            AIRoll();
            RpcTriggerGroupRoll(originalRoller.netIdentity);
        }

        private void AIRoll()
        {
            foreach (PlayerObjectController playerObjectController in PlayerManager.Players)
            {
                // AI-controlled players are rolled here on the server; the RPC path rolls only
                // each client's local player.
                if (playerObjectController.Player.PlayerController.PlayerType == PlayerType.AI)
                    playerObjectController.Player.PlayerRoll.Roll();
            }
        }

        [ClientRpc]
        private void RpcTriggerGroupRoll(NetworkIdentity originalRollerIdentity)
        {
            NetworkWriterPooled writer = NetworkWriterPool.Get();
            writer.WriteNetworkIdentity(originalRollerIdentity);
            SendRPCInternal("System.Void Stigma.Implementation.RollTogether::RpcTriggerGroupRoll(Mirror.NetworkIdentity)", -812213931, writer, 0, true);
            NetworkWriterPool.Return(writer);
        }
        
        protected void UserCode_RpcTriggerGroupRoll__NetworkIdentity(NetworkIdentity originalRollerIdentity)
        {
            // A client with no local player does nothing.
            if (PlayerManager.Local == null)
            {
                return;
            }

            Player localPlayer = PlayerManager.Local.Player;

            // The original roller has already rolled and is skipped. A null identity makes every
            // client roll.
            if (originalRollerIdentity != null && localPlayer.netIdentity == originalRollerIdentity)
            {
                return;
            }
            
            localPlayer.PlayerRoll.Roll();
        }

        protected static void InvokeUserCode_RpcTriggerGroupRoll__NetworkIdentity(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("RPC RpcTriggerGroupRoll called on server.");
                return;
            }
            ((RollTogether)obj).UserCode_RpcTriggerGroupRoll__NetworkIdentity(NetworkReaderExtensions.ReadNetworkIdentity(reader));
        }

        protected override void OnCmdRemove()
        {
            base.OnCmdRemove();
            
            foreach (PlayerObjectController playerObjectController in PlayerManager.Players)
            {
                Player player = playerObjectController.Player;
                
                // Players without a stored handler, such as those who joined after apply, are
                // skipped.
                if (_serverRollHandlers.TryGetValue(player, out System.Action<Vector2> handler))
                {
                    player.PlayerRoll.OnServerRoll -= handler;
                }
            }
        }

        public override bool Weaved() => true;
    }
}
