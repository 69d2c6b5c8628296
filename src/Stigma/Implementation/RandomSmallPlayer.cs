/*
 * Shrinks up to two randomly chosen players for a set number of days and writes their coloured
 * names into the stigma description. On the server, it picks the players, attaches an unlimited
 * ShrinkedEffect to each one, and sends each chosen player's GameObject to clients through its own
 * client RPC; clients store the matching Player. The description is rebuilt from the base text
 * whenever the language changes, on RPC apply, and each time one of the RPCs arrives. Any slot not
 * yet known shows "Unknown Player". Removal detaches only the effects this instance created.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using LastingEffects;
using Mirror;
using Mirror.RemoteCalls;
using R3;
using UnityEngine;
using ZLinq;

namespace Stigma.Implementation
{
    public class RandomSmallPlayer : DayFloorStigma
    {
        /// <summary>
        /// Holds the description with its placeholders filled in; StigmaDescription exposes this
        /// value instead of the base one.
        /// </summary>
        private readonly ReactiveProperty<string> _stigmaDescription = new("");
        private ShrinkedEffect _effect1;
        private ShrinkedEffect _effect2;

        private Player _randomPlayer1;
        private Player _randomPlayer2;

        protected override string UpgradeId => "Stigma_RandomSmallPlayer";
        public override ReadOnlyReactiveProperty<string> StigmaDescription => _stigmaDescription;
        protected override int DurationInDays => (int)Data.Params[0];
        /// <summary>
        /// The second data parameter is passed unchanged to each ShrinkedEffect as its scale
        /// multiplier.
        /// </summary>
        private float ScaleMultiplier => Data.Params[1];

        static RandomSmallPlayer()
        {
            // Registers the handlers that clients run when each RPC arrives. The signature strings
            // must match the ones passed to SendRPCInternal below.
            RemoteProcedureCalls.RegisterRpc(typeof(RandomSmallPlayer),
                "System.Void Stigma.Implementation.RandomSmallPlayer::RpcSyncPlayer1(UnityEngine.GameObject)",
                InvokeUserCode_RpcSyncPlayer1__GameObject);
            RemoteProcedureCalls.RegisterRpc(typeof(RandomSmallPlayer),
                "System.Void Stigma.Implementation.RandomSmallPlayer::RpcSyncPlayer2(UnityEngine.GameObject)",
                InvokeUserCode_RpcSyncPlayer2__GameObject);
        }

        private void Awake()
        {
            // AddTo(this) ties the subscription to this component's lifetime.
            LanguageManager.ObservableLanguage.Subscribe(_ => OnLanguageChanged()).AddTo(this);
        }

        protected override void OnCmdApply()
        {
            base.OnCmdApply();
            
            List<Player> players = PlayerManager.Players.Select(p => p.Player).ToList();
            int playerCount = players.Count;

            if (playerCount > 0)
            {
                // Ordering by a fresh random Ulid per player shuffles the list. Two players are
                // taken when at least two exist, otherwise one; with a single player, only the
                // first slot is filled and _randomPlayer2 stays null.
                List<Player> selectedPlayers = players
                    .OrderBy(_ => Ulid.NewUlid())
                    .Take(playerCount >= 2 ? 2 : 1)
                    .ToList();
                
                _randomPlayer1 = selectedPlayers[0];
                if (playerCount >= 2) _randomPlayer2 = selectedPlayers[1];

                // If the selected entry is null, no effect is attached and no RPC is sent for that
                // slot.
                if (_randomPlayer1 != null)
                {
                    // The duration is infinite, so the effect lasts until OnCmdRemove takes it
                    // off.
                    _effect1 = new ShrinkedEffect(_randomPlayer1, float.PositiveInfinity, ScaleMultiplier);
                    _randomPlayer1.LastingEffectHolder.Add(_effect1);
                    RpcSyncPlayer1(_randomPlayer1.gameObject);
                }

                if (_randomPlayer2 != null)
                {
                    _effect2 = new ShrinkedEffect(_randomPlayer2, float.PositiveInfinity, ScaleMultiplier);
                    _randomPlayer2.LastingEffectHolder.Add(_effect2);
                    RpcSyncPlayer2(_randomPlayer2.gameObject);
                }
            }
        }

        [ClientRpc]
        private void RpcSyncPlayer1(GameObject p)
        {
            // Serialises the GameObject into a pooled writer and sends it to clients, then returns
            // the writer to the pool.
            NetworkWriterPooled writer = NetworkWriterPool.Get();
            writer.WriteGameObject(p);
            SendRPCInternal("System.Void Stigma.Implementation.RandomSmallPlayer::RpcSyncPlayer1(UnityEngine.GameObject)", -115104645, writer, 0, true);
            NetworkWriterPool.Return(writer);
        }

        [ClientRpc]
        private void RpcSyncPlayer2(GameObject p)
        {
            NetworkWriterPooled writer = NetworkWriterPool.Get();
            writer.WriteGameObject(p);
            SendRPCInternal("System.Void Stigma.Implementation.RandomSmallPlayer::RpcSyncPlayer2(UnityEngine.GameObject)", 1054501466, writer, 0, true);
            NetworkWriterPool.Return(writer);
        }

        protected void UserCode_RpcSyncPlayer1__GameObject(GameObject p)
        {
            // A missing or destroyed object keeps the previous value, but the description is still
            // refreshed.
            if (p) _randomPlayer1 = p.GetComponent<Player>();
            OnLanguageChanged();
        }

        protected static void InvokeUserCode_RpcSyncPlayer1__GameObject(NetworkBehaviour obj,
            NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            // Runs only where a client is active; anywhere else, it logs an error and drops the
            // call.
            if (!NetworkClient.active)
            {
                Debug.LogError("RPC RpcSyncPlayer1 called on server.");
                return;
            }

            ((RandomSmallPlayer)obj).UserCode_RpcSyncPlayer1__GameObject(
                NetworkReaderExtensions.ReadGameObject(reader));
        }

        protected void UserCode_RpcSyncPlayer2__GameObject(GameObject p)
        {
            // Same as the first slot: an invalid object keeps the old player, and the text is
            // refreshed either way.
            if (p) _randomPlayer2 = p.GetComponent<Player>();
            OnLanguageChanged();
        }

        protected static void InvokeUserCode_RpcSyncPlayer2__GameObject(NetworkBehaviour obj,
            NetworkReader reader, NetworkConnectionToClient senderConnection)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("RPC RpcSyncPlayer2 called on server.");
                return;
            }

            ((RandomSmallPlayer)obj).UserCode_RpcSyncPlayer2__GameObject(
                NetworkReaderExtensions.ReadGameObject(reader));
        }

        protected override void OnRpcApply()
        {
            base.OnRpcApply();
            OnLanguageChanged();
        }

        protected override void OnCmdRemove()
        {
            base.OnCmdRemove();
            // Each effect is removed only when both the player and the effect this instance
            // created are known.
            if (_randomPlayer1 != null && _effect1 != null) _randomPlayer1.LastingEffectHolder.Remove(_effect1);
            if (_randomPlayer2 != null && _effect2 != null) _randomPlayer2.LastingEffectHolder.Remove(_effect2);
        }

        private void OnLanguageChanged()
        {
            string player1Name = _randomPlayer1 != null ? _randomPlayer1.PlayerObjectController.ColoredUsername : "Unknown Player";
            string player2Name = _randomPlayer2 != null ? _randomPlayer2.PlayerObjectController.ColoredUsername : "Unknown Player";
            
            // Always starts from the base description, so repeated calls replace the
            // {RandomPlayer1} and {RandomPlayer2} placeholders again instead of building on
            // earlier replacements.
            _stigmaDescription.Value = base.StigmaDescription.CurrentValue
                .Replace("{RandomPlayer1}", player1Name)
                .Replace("{RandomPlayer2}", player2Name);
        }
        
        public override bool Weaved() => true;
    }
}
