/*
 * Links two players with a rope while the stigma is active. The server picks the pair, gives each
 * a haste effect and sends the slot ids to clients. Each client then draws the rope and love
 * effects and pulls the pair together every frame. Slots live in _randomPlayer1/_randomPlayer2 on
 * server and clients alike. When a slotted player's tombstone appears, the server swaps in a
 * replacement and broadcasts it through RpcReconnectPlayer, or meets the objective if none exists.
 * Removal is split between OnCmdRemove, which takes back the haste effects, and OnRpcRemove, which
 * tears down visuals, the rope, subscriptions and effect instances.
 */
using Cysharp.Threading.Tasks;
using Floor;
using Helpers;
using Mirror;
using UnityEngine;
using ZLinq;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using CyvaVan.Util;
using R3;

namespace Stigma.Implementation
{
    public class LoveChain : Stigma<bool>
    {
        /// <summary>
        /// Shared by every instance. The rope is drawn from PoolManager with this prefab in
        /// RpcConnectPlayers and released back in OnRpcRemove.
        /// </summary>
        private static readonly LazyResource<Rope> _ropePrefab = new("Prefab/LoveChain");

        /// <summary>
        /// The two rope ends. Both may reference the same player when only one player exists, so
        /// several checks below compare the slots to give that player only one haste effect and one
        /// visual state.
        /// </summary>
        private Player _randomPlayer1;
        private Player _randomPlayer2;
        private Rope _rope;
        private Effect _effectInstance1;
        private Effect _effectInstance2;
        /// <summary>
        /// Kept so the exact effect instances can be removed later, on replacement or in
        /// OnCmdRemove. _hasteEffect2 stays null when both slots hold the same player.
        /// </summary>
        private LastingEffects.HasteEffect _hasteEffect1;
        private LastingEffects.HasteEffect _hasteEffect2;

        private readonly LazyAddressable<GameObject> _loveEffect = new("LoveEffect");

        protected override string UpgradeId => "Stigma_LoveChain";
        protected override bool InitialState => false;
        /// <summary>
        /// The condition is met once ConditionState turns true, which happens only when a tombstone
        /// handler finds no replacement player.
        /// </summary>
        protected override bool ConditionObjective(bool state) => state;

        protected override void OnCmdApply()
        {
            // Fire-and-forget: the pairing runs asynchronously and OnCmdApply returns at once.
            ConnectTask().Forget();
        }

        private async UniTask ConnectTask()
        {
            // Waits one frame before reading the player list. If this object is destroyed
            // meanwhile, the token cancels the task and no pair is formed.
            await UniTask.DelayFrame(1, cancellationToken: destroyCancellationToken);

            var players = PlayerManager.Players.AsValueEnumerable().ToList();

            // With no players nothing is assigned or sent, so RpcConnectPlayers never runs and no
            // rope exists.
            if (players.Count == 0)
            {
                return;
            }

            // A lone player fills both slots, so the rope connects them to themselves.
            if (players.Count == 1)
            {
                _randomPlayer1 = players[0].Player;
                _randomPlayer2 = _randomPlayer1;

                RpcSetPlayers(_randomPlayer1.Id, _randomPlayer2.Id);
            }
            else
            {
                // Fisher–Yates shuffle of the copied list: for each i from the end down to 1, j is
                // drawn from 0..i inclusive because the int Random.Range excludes its upper bound.
                // With three players, i=2 picks j in 0..2 and i=1 picks j in 0..1; the first two
                // entries then become the pair.
                for (var i = players.Count - 1; i > 0; i--)
                {
                    var j = Random.Range(0, i + 1);

                    (players[i], players[j]) = (players[j], players[i]);
                }

                _randomPlayer1 = players[0].Player;
                _randomPlayer2 = players[1].Player;

                // Sent before RpcConnectPlayers because that RPC reads the slots this one fills on
                // each client.
                RpcSetPlayers(_randomPlayer1.Id, _randomPlayer2.Id);
            }

            // An infinite duration means the haste lasts until it is removed explicitly, in a
            // tombstone handler or in OnCmdRemove.
            _hasteEffect1 = new LastingEffects.HasteEffect(_randomPlayer1, Mathf.Infinity, 2.0f);
            _randomPlayer1.LastingEffectHolder.Add(_hasteEffect1);

            // Skipped for a lone player so they don't receive a second haste effect.
            if (_randomPlayer2 != _randomPlayer1)
            {
                _hasteEffect2 = new LastingEffects.HasteEffect(_randomPlayer2, Mathf.Infinity, 2.0f);
                _randomPlayer2.LastingEffectHolder.Add(_hasteEffect2);
            }

            RpcConnectPlayers();
        }

        [ClientRpc]
        private void RpcSetPlayers(int id1, int id2)
        {
            // Clients look the ids up by PlayerId. A player not found on this client leaves its
            // slot null, and later steps skip that slot.
            _randomPlayer1 = PlayerManager.Players.AsValueEnumerable().FirstOrDefault(p => p.PlayerId == id1)?.Player;
            _randomPlayer2 = PlayerManager.Players.AsValueEnumerable().FirstOrDefault(p => p.PlayerId == id2)?.Player;
        }

        [ClientRpc]
        private void RpcConnectPlayers()
        {
            // Runs on every client. Each rope end is bound to its player's Center transform, and
            // the tombstone and initialization events are subscribed so the server can swap
            // players and clients can re-bind the rope.
            _rope = PoolManager.Get(_ropePrefab.Value);

            if (_randomPlayer1 != null)
            {
                _randomPlayer1.OnTombstoneInitialized += OnPlayer1TombstoneInitialized;
                _randomPlayer1.OnPlayerInitialized += OnPlayer1Revived;
                _rope.FirstTransform = _randomPlayer1.Center;
            }

            if (_randomPlayer2 != null)
            {
                _randomPlayer2.OnTombstoneInitialized += OnPlayer2TombstoneInitialized;
                _randomPlayer2.OnPlayerInitialized += OnPlayer2Revived;
                _rope.SecondTransform = _randomPlayer2.Center;
            }

            var effectManager = NetworkSingleton<EffectManager>.Instance;

            // Both effects read the rope transforms, so each is created only when its slot's
            // player was found on this client.
            if (_randomPlayer1 != null)
            {
                // Each love effect is placed at its rope end and given that end's GameObject; the
                // remaining arguments are fixed values.
                _effectInstance1 = effectManager.CreateEffect(_loveEffect, _rope.FirstTransform.position,
                    Quaternion.identity, default, -1, _rope.FirstTransform.gameObject,
                    default, Items.ValueModifyType.Fix, -1, Items.ValueModifyType.Fix, 0);
            }

            if (_randomPlayer2 != null)
            {
                _effectInstance2 = effectManager.CreateEffect(_loveEffect, _rope.SecondTransform.position,
                    Quaternion.identity, default, -1, _rope.SecondTransform.gameObject, default,
                    Items.ValueModifyType.Fix, -1, Items.ValueModifyType.Fix, 0);
            }

            if (_randomPlayer1 != null)
            {
                _randomPlayer1.PlayerObjectController.VisualController.AddVisualState(VisualState.Love, this);
            }

            // The same-player check keeps a lone player from getting VisualState.Love twice.
            if (_randomPlayer2 != null && _randomPlayer2 != _randomPlayer1)
            {
                _randomPlayer2.PlayerObjectController.VisualController.AddVisualState(VisualState.Love, this);
            }

            // Runs OnUpdate every frame until RemoveCancellationToken is cancelled.
            UpdateEventHelper.Create(OnUpdate, PlayerLoopTiming.Update, RemoveCancellationToken);
        }

        private void OnUpdate()
        {
            // Unity's null checks on the players cover destroyed objects as well as unset slots.
            if (!_randomPlayer1 || !_randomPlayer2 || _rope == null)
            {
                return;
            }

            var p1 = _rope.FirstTransform.position;
            var p2 = _rope.SecondTransform.position;
            var direction = (p2 - p1).normalized;
            // Distance is measured in 2D, dropping z.
            var distance = Vector2.Distance(p1, p2);

            var strength = 1.0f;

            // The pull grows with separation. With the ends 4 units apart and a 0.02 s frame, each
            // player moves 0.08 units toward the other that frame. When both slots hold one player
            // the direction is zero and nothing moves.
            var force = direction * (strength * Time.deltaTime * distance);

            // Only the client that owns a player moves it, and every client runs this. Player 1 is
            // pushed toward player 2, and player 2 toward player 1 by the negated force.
            if (_randomPlayer1.isOwned)
            {
                _randomPlayer1.transform.position += force;
            }

            if (_randomPlayer2.isOwned)
            {
                _randomPlayer2.transform.position -= force;
            }
        }

        private void OnPlayer1TombstoneInitialized(Tombstone tombstone)
        {
            // Slot replacement is decided only on the server; clients learn the result through
            // RpcReconnectPlayer.
            if (!NetworkServer.active)
            {
                return;
            }

            var oldPlayer = _randomPlayer1;

            // The other slot's player is excluded so replacement doesn't put them at this end too.
            var newPlayer = FindReplacementPlayer(_randomPlayer2);

            if (newPlayer == null)
            {
                // No candidate left: the slot keeps the dead player and the objective is met.
                ConditionState = true;

                return;
            }

            // Handlers move from the old player to the new one, so later events on the old player
            // no longer affect this slot.
            oldPlayer.OnTombstoneInitialized -= OnPlayer1TombstoneInitialized;
            oldPlayer.OnPlayerInitialized -= OnPlayer1Revived;

            // 기존 플레이어의 효과 제거
            if (_hasteEffect1 != null)
            {
                oldPlayer.LastingEffectHolder.Remove(_hasteEffect1);
            }

            _randomPlayer1 = newPlayer;
            _randomPlayer1.OnTombstoneInitialized += OnPlayer1TombstoneInitialized;
            _randomPlayer1.OnPlayerInitialized += OnPlayer1Revived;

            // 새 플레이어에게 효과 추가
            _hasteEffect1 = new LastingEffects.HasteEffect(_randomPlayer1, Mathf.Infinity, 2.0f);
            _randomPlayer1.LastingEffectHolder.Add(_hasteEffect1);

            // RPC 최적화: playerId만 전송
            RpcReconnectPlayer(true, oldPlayer.Id, newPlayer.Id);
        }

        /// <summary>
        /// Same steps as the slot-1 handler with the roles of the two slots swapped.
        /// </summary>
        private void OnPlayer2TombstoneInitialized(Tombstone tombstone)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            var oldPlayer = _randomPlayer2;

            var newPlayer = FindReplacementPlayer(_randomPlayer1);

            if (newPlayer == null)
            {
                ConditionState = true;

                return;
            }

            oldPlayer.OnTombstoneInitialized -= OnPlayer2TombstoneInitialized;
            oldPlayer.OnPlayerInitialized -= OnPlayer2Revived;

            // 기존 플레이어의 효과 제거
            if (_hasteEffect2 != null)
            {
                oldPlayer.LastingEffectHolder.Remove(_hasteEffect2);
            }

            _randomPlayer2 = newPlayer;
            _randomPlayer2.OnTombstoneInitialized += OnPlayer2TombstoneInitialized;
            _randomPlayer2.OnPlayerInitialized += OnPlayer2Revived;

            // 새 플레이어에게 효과 추가
            _hasteEffect2 = new LastingEffects.HasteEffect(_randomPlayer2, Mathf.Infinity, 2.0f);
            _randomPlayer2.LastingEffectHolder.Add(_hasteEffect2);

            // RPC 최적화: playerId만 전송
            RpcReconnectPlayer(false, oldPlayer.Id, newPlayer.Id);
        }

        /// <summary>
        /// Runs on all clients, including a host. On a host the server handler has already swapped
        /// the slot and its subscriptions, so that part is repeated only on pure clients. Rope
        /// binding, the love effect and the visual state are redone on every client.
        /// </summary>
        [ClientRpc]
        private void RpcReconnectPlayer(bool isSlot1, int oldPlayerId, int newPlayerId)
        {
            // RPC 재수신 시 _rope가 null인지 확인
            if (_rope == null)
            {
                Debug.LogError(
                    "RpcReconnectPlayer called but _rope is null. This can happen if the stigma was removed before this RPC was processed. Ignoring.");

                return;
            }

            // 클라이언트에서 playerId로 Player 객체 찾기
            Player oldPlayer = PlayerManager.Players.AsValueEnumerable().FirstOrDefault(p => p.PlayerId == oldPlayerId)?.Player;
            Player newPlayer = PlayerManager.Players.AsValueEnumerable().FirstOrDefault(p => p.PlayerId == newPlayerId)?.Player;

            // If the new player isn't known on this client nothing changes, and the old binding
            // stays in place.
            if (newPlayer == null)
            {
                return;
            }

            if (isSlot1)
            {
                if (!NetworkServer.active)
                {
                    if (oldPlayer != null)
                    {
                        oldPlayer.OnTombstoneInitialized -= OnPlayer1TombstoneInitialized;
                        oldPlayer.OnPlayerInitialized -= OnPlayer1Revived;
                    }

                    _randomPlayer1 = newPlayer;
                    _randomPlayer1.OnTombstoneInitialized += OnPlayer1TombstoneInitialized;
                    _randomPlayer1.OnPlayerInitialized += OnPlayer1Revived;
                }

                if (_randomPlayer1 == null)
                {
                    return;
                }

                if (_randomPlayer1.Center != null)
                {
                    _rope.FirstTransform = _randomPlayer1.Center;
                }

                if (_effectInstance1 != null)
                {
                    // The old effect goes back to the pool and a new one is created at the new
                    // rope end, because the old one was created against the previous end's
                    // GameObject.
                    PoolManagerExtensions.ReturnToPool(_effectInstance1);
                    _effectInstance1 = null;
                }

                if (_rope.FirstTransform != null)
                {
                    _effectInstance1 = NetworkSingleton<EffectManager>.Instance.CreateEffect(
                        _loveEffect, _rope.FirstTransform.position,
                        Quaternion.identity, default, -1, _rope.FirstTransform.gameObject,
                        default, Items.ValueModifyType.Fix, -1, Items.ValueModifyType.Fix, 0);
                }

                // 클라이언트에서도 VisualController 즉시 처리
                if (oldPlayer != null && oldPlayer.PlayerObjectController != null &&
                    oldPlayer.PlayerObjectController.VisualController != null)
                {
                    oldPlayer.PlayerObjectController.VisualController.RemoveVisualState(VisualState.Love);
                }

                if (_randomPlayer1.PlayerObjectController != null &&
                    _randomPlayer1.PlayerObjectController.VisualController != null)
                {
                    _randomPlayer1.PlayerObjectController.VisualController.AddVisualState(VisualState.Love, this);
                }
            }
            else
            {
                // Same steps as slot 1, applied to the second rope end.
                if (!NetworkServer.active)
                {
                    if (oldPlayer != null)
                    {
                        oldPlayer.OnTombstoneInitialized -= OnPlayer2TombstoneInitialized;
                        oldPlayer.OnPlayerInitialized -= OnPlayer2Revived;
                    }

                    _randomPlayer2 = newPlayer;
                    _randomPlayer2.OnTombstoneInitialized += OnPlayer2TombstoneInitialized;
                    _randomPlayer2.OnPlayerInitialized += OnPlayer2Revived;
                }

                if (_randomPlayer2 == null)
                {
                    return;
                }

                if (_randomPlayer2.Center != null)
                {
                    _rope.SecondTransform = _randomPlayer2.Center;
                }

                if (_effectInstance2 != null)
                {
                    PoolManagerExtensions.ReturnToPool(_effectInstance2);
                    _effectInstance2 = null;
                }

                if (_rope.SecondTransform != null)
                {
                    _effectInstance2 = NetworkSingleton<EffectManager>.Instance.CreateEffect(
                        _loveEffect, _rope.SecondTransform.position,
                        Quaternion.identity, default, -1, _rope.SecondTransform.gameObject,
                        default, Items.ValueModifyType.Fix, -1, Items.ValueModifyType.Fix, 0);
                }

                // 클라이언트에서도 VisualController 즉시 처리
                if (oldPlayer != null && oldPlayer.PlayerObjectController != null &&
                    oldPlayer.PlayerObjectController.VisualController != null)
                {
                    oldPlayer.PlayerObjectController.VisualController.RemoveVisualState(VisualState.Love);
                }

                if (_randomPlayer2.PlayerObjectController != null &&
                    _randomPlayer2.PlayerObjectController.VisualController != null)
                {
                    _randomPlayer2.PlayerObjectController.VisualController.AddVisualState(VisualState.Love, this);
                }
            }
        }

        /// <summary>
        /// Returns the first player from GetAvailablePlayers that isn't excludePlayer, in that
        /// enumeration's order, or null when none qualifies.
        /// </summary>
        private Player FindReplacementPlayer(Player excludePlayer)
        {
            foreach (var player in PlayerManager.GetAvailablePlayers())
            {
                if (player != excludePlayer)
                {
                    return player;
                }
            }

            return null;
        }

        /// <summary>
        /// Re-binds the rope end to the slot's current Center when the player is initialized again.
        /// It reads the slot field, not the event's player argument.
        /// </summary>
        private void OnPlayer1Revived(Player player, bool isRevive)
        {
            if (_rope != null && _randomPlayer1 != null)
            {
                _rope.FirstTransform = _randomPlayer1.Center;
            }
        }

        private void OnPlayer2Revived(Player player, bool isRevive)
        {
            if (_rope != null && _randomPlayer2 != null)
            {
                _rope.SecondTransform = _randomPlayer2.Center;
            }
        }

        /// <summary>
        /// Server-side half of removal. Takes back the haste effects by instance, skipping the
        /// second when both slots share one player.
        /// </summary>
        protected override void OnCmdRemove()
        {
            // 효과 제거 - 원래 효과 인스턴스를 사용하여 제거
            if (_hasteEffect1 != null && _randomPlayer1 != null)
            {
                _randomPlayer1.LastingEffectHolder.Remove(_hasteEffect1);
            }

            if (_hasteEffect2 != null && _randomPlayer2 != null && _randomPlayer2 != _randomPlayer1)
            {
                _randomPlayer2.LastingEffectHolder.Remove(_hasteEffect2);
            }
        }

        /// <summary>
        /// Client-side half of removal, run on every client.
        /// </summary>
        protected override void OnRpcRemove()
        {
            // VisualController effect 명시적 제거
            if (_randomPlayer1 != null)
            {
                _randomPlayer1.PlayerObjectController.VisualController.RemoveVisualState(VisualState.Love);
            }

            if (_randomPlayer2 != null && _randomPlayer2 != _randomPlayer1)
            {
                _randomPlayer2.PlayerObjectController.VisualController.RemoveVisualState(VisualState.Love);
            }

            // Rope 제거
            if (_rope != null)
            {
                // Nulling _rope also makes a later RpcReconnectPlayer return early and makes
                // OnUpdate stop moving players.
                PoolManager.Release(_rope);
                _rope = null;
            }

            // 이벤트 구독 해제
            if (_randomPlayer1 != null)
            {
                _randomPlayer1.OnTombstoneInitialized -= OnPlayer1TombstoneInitialized;
                _randomPlayer1.OnPlayerInitialized -= OnPlayer1Revived;
            }

            if (_randomPlayer2 != null)
            {
                _randomPlayer2.OnTombstoneInitialized -= OnPlayer2TombstoneInitialized;
                _randomPlayer2.OnPlayerInitialized -= OnPlayer2Revived;
            }

            // 이펙트 제거
            if (_effectInstance1 != null)
            {
                _effectInstance1.ReturnToPool();
                _effectInstance1 = null;
            }

            if (_effectInstance2 != null)
            {
                _effectInstance2.ReturnToPool();
                _effectInstance2 = null;
            }

            // 참조 해제
            _randomPlayer1 = null;
            _randomPlayer2 = null;
        }

        public override bool Weaved() => true;
    }
}
