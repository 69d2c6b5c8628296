/*
 * Marks one randomly chosen player as the devil and shrinks every other player until the stigma is
 * removed. On the server, OnCmdApply picks the devil. AddEffect then either gives a living devil a
 * devilized effect or, for a dead one, waits for its tombstone. The devil's death and revival move
 * the mark on: client visuals are released and AddEffectTask runs again, avoiding the player who
 * just held it when anyone else is available. Client RPCs build and tear down the tomb visuals,
 * and OnUpdate keeps them in step each frame while counting time toward the objective.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Helpers;
using CyvaVan.Util;
using MemoryPack;
using Mirror;
using NCalc.Functions;
using NCalc.Sync;
using ObservableCollections;
using ObservableCollections.R3;
using R3;
using R3.Triggers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Unity.Cinemachine;
using UnityEngine;

namespace Stigma.Implementation
{
    public class DevilVirus : Stigma<float>
    {
        static readonly LazyResource<Rope> RopePrefab = new("Prefab/RedChain");
        static readonly LazyAddressable<GameObject> Effect = new("DevilizedTombEffect");
        /// <summary>
        /// Crimson tint the tombstone sprite fades to and pulses back to.
        /// </summary>
        readonly Color32 _color = (Color32)new Color(0.72f, 0f, 0.14f);
        private Vector2 _moveDirection = Vector2.zero;

        /// <summary>
        /// Cancelled whenever the devil moves on or the stigma is removed; linked to
        /// destroyCancellationToken so destroying the object cancels it too.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        private Sequence _currentSequence;
        private Tween _currentTween;
        private DevilizedTombEffect _effect;
        /// <summary>
        /// The player currently marked as devil; its handlers are detached before a new devil is
        /// chosen, and it is excluded from the next random pick.
        /// </summary>
        private Player _previousPlayer;
        private Rope _rope;
        private Item _targetTomb;
        protected override string UpgradeId => "Stigma_DevilVirus";
        protected override float InitialState => Data.Params[0];

        /// <summary>
        /// Condition state starts at Params[0], while the objective needs Params[0] minutes in
        /// seconds; with Params[0] = 2 the state must reach 120.
        /// </summary>
        private float Duration => Data.Params[0] * 60;
        private float EffectDuration => Duration;
        /// <summary>
        /// Maps each holder to the one effect stored for it, so storing again overwrites the entry;
        /// RemoveStoredEffects takes these off their holders.
        /// </summary>
        private readonly Dictionary<LastingEffects.LastingEffectHolder, LastingEffects.LastingEffect> _lastingEffects = new();

        protected override bool ConditionObjective(float state) => state >= Duration;

        protected override void OnCmdApply()
        {
            // Cancel any earlier run before starting over with a fresh source.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            AddEffectTask();
        }

        protected override void OnRpcApply()
        {
            base.OnRpcApply();
            _moveDirection = Vector2.zero;
            // OnUpdate runs every frame on each client until RemoveCancellationToken fires.
            UpdateEventHelper.Create(OnUpdate, PlayerLoopTiming.Update, RemoveCancellationToken);
        }

        private void AddEffectTask()
        {
            var devilPlayer = FindRandomPlayer();
            // No candidate and no earlier devil means nobody can be marked, so the existing
            // effects stay in place.
            if (devilPlayer == null)
            {
                return;
            }

            // Take the previous round's effects off before dropping their references, otherwise
            // they could no longer be removed.
            RemoveStoredEffects();
            _lastingEffects.Clear();

            AddEffect(devilPlayer).Forget();

            // Everyone except the devil shrinks with no time limit; the effect lasts until
            // RemoveStoredEffects.
            foreach (var player in PlayerManager.Players.Where(p => p.Player != devilPlayer))
            {
                var shrinkedEffect = new LastingEffects.ShrinkedEffect(player.Player, float.PositiveInfinity, 2.0f);
                _lastingEffects[player.Player.LastingEffectHolder] = shrinkedEffect;
                player.Player.LastingEffectHolder.Add(shrinkedEffect);
            }
        }

        [ClientRpc]
        private void RpcCreateDevilEffect(Vector3 position)
        {
            NetworkSingleton<EffectManager>.Instance.CreateDevilEffect(position, _moveDirection);
            _moveDirection = Vector2.zero;
        }
        protected virtual Player FindRandomPlayer()
        {
            var findedPlayer = PlayerManager.Players.Where(PlayerConation).ToArray();
            // Int Random.Range excludes the upper bound and returns 0 for an empty range, so the
            // check fails only when no candidate is left, e.g. a lone player who was already the
            // devil; that player is then chosen again.
            var findedIndex = UnityEngine.Random.Range(0, findedPlayer.Length);
            if (findedIndex < findedPlayer.Length)
            {
                return findedPlayer[findedIndex].Player;
            }

            return _previousPlayer;
        }

        /// <summary>
        /// Excludes the current devil so the mark moves to someone else; with no devil yet, every
        /// player qualifies.
        /// </summary>
        protected virtual bool PlayerConation(PlayerObjectController playerObjectController)
        {
            var player = playerObjectController.Player;
            if (_previousPlayer == null)
            {
                return true;
            }
            return player != _previousPlayer;
        }

        private async UniTask AddEffect(Player player)
        {
            // Detach from the old devil so its death or revival no longer moves the mark.
            if (_previousPlayer != null)
            {
                _previousPlayer.OnTombstoneInitialized -= OnTombstoneSpawned;
                _previousPlayer.OnPlayerInitialized -= OnPlayerInitialized;
            }
            _previousPlayer = player;

            if (player.IsDead)
            {
                // A dead devil gets only tomb visuals; any pending work is cancelled and this wait
                // stops only if the object is destroyed.
                _cancellationTokenSource?.Cancel();
                await UniTask.WaitUntil(player, p => p.Tombstone != null, cancellationToken: destroyCancellationToken);

                RpcCreateEffect(player.Tombstone.TombStoneItem);
                // Reviving the dead devil passes the mark on.
                player.OnPlayerInitialized += OnPlayerInitialized;
            }
            else
            {
                player.LastingEffectHolder.Add(new LastingEffects.DevilizedEffect(player, EffectDuration));
                _lastingEffects[player.LastingEffectHolder] = new LastingEffects.DevilizedEffect(player, EffectDuration);
                // When this devil dies, its tombstone gets the visuals and its revival is watched.
                player.OnTombstoneInitialized += OnTombstoneSpawned;

                RpcCreateDevilEffect(player.transform.position);
            }
        }

        private void OnPlayerInitialized(Player player, bool isRevive)
        {
            // Only revival moves the mark; other initializations are ignored.
            if (!isRevive)
            {
                return;
            }

            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            RpcReleaseEffect();
            // The revived player is still _previousPlayer here, so AddEffectTask picks someone
            // else whenever it can.
            AddEffectTask();

            // If the new round stored an effect for the revived player, it is added to that
            // player's holder again here.
            if (!_lastingEffects.TryGetValue(player.LastingEffectHolder, out var effects))
            {
                return;
            }

            player.LastingEffectHolder.Add(effects);
        }

        [ClientRpc]
        private void RpcReleaseEffect()
        {
            // Each visual is released and its field cleared, so repeated calls, or calls with
            // nothing created, do nothing.
            if (_effect != null)
            {
                PoolManager.Release(_effect);
                _effect = null;
            }

            if (_rope != null)
            {
                PoolManager.Release(_rope);
                _rope = null;
            }

            if (_targetTomb != null)
            {
                _targetTomb.ItemSprite.color = Color.white;
                _targetTomb = null;
            }

            if (_currentSequence != null)
            {
                _currentSequence.Kill();
                _currentSequence = null;
            }

            if (_currentTween != null)
            {
                _currentTween.Kill();
                _currentTween = null;
            }
        }


        private void OnTombstoneSpawned(Tombstone tombstone)
        {
            _cancellationTokenSource?.Cancel();
            if (_previousPlayer != null)
            {
                _previousPlayer.OnPlayerInitialized += OnPlayerInitialized;
            }
            RpcCreateEffect(tombstone.TombStoneItem);
        }

        [ClientRpc]
        private void RpcCreateEffect(Item tombstone)
        {
            var spriteRenderer = tombstone.ItemSprite;
            _targetTomb = tombstone;
            _effect = PoolManager.Get(Effect.Value, _targetTomb.itemSpriteTransform.position, Quaternion.identity)
                .GetComponent<DevilizedTombEffect>();

            ActiveDevil(_effect, tombstone);
            // Fade to crimson over 0.6 s, then pulse black and crimson, 0.6 s each, forever; both
            // tweens are stored so RpcReleaseEffect can kill them.
            _currentTween = spriteRenderer.DOColor(_color, 0.6f).SetEase(Ease.InQuad).OnComplete(() =>
            {
                var sequence = DOTween.Sequence();
                sequence.Append(spriteRenderer.DOColor(Color.black, 00.6f).SetEase(Ease.InQuad));
                sequence.Append(spriteRenderer.DOColor(_color, 00.6f).SetEase(Ease.InQuad));
                sequence.SetLoops(-1);
                _currentSequence = sequence;
            });
        }

        private void ActiveDevil(DevilizedTombEffect effect, Item targetTomb)
        {
            // The rope chains the tomb sprite to the devil's body at a length of 1.2.
            _rope = PoolManager.Get(RopePrefab.Value, targetTomb.itemSpriteTransform.position, Quaternion.identity);
            _rope.FirstTransform = targetTomb.itemSpriteTransform;
            _rope.SecondTransform = effect.DevilBody;
            _rope.Length = 1.2f;
            if (_effect != null)
            {
                _effect.DevilActiveGameObject.SetActive(true);
            }
        }

        private void DeactiveDevil()
        {
            // Does nothing without a rope, so calling it every frame while the tomb is held
            // repeats harmlessly.
            if (_rope != null)
            {
                PoolManager.Release(_rope);
                _rope = null;
                if (_effect != null)
                {
                    _effect.DevilActiveGameObject.SetActive(false);
                }
            }
        }

        protected override void OnCmdRemove()
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
            if (_previousPlayer != null)
            {
                _previousPlayer.OnTombstoneInitialized -= OnTombstoneSpawned;
                _previousPlayer.OnPlayerInitialized -= OnPlayerInitialized;
                _previousPlayer = null;
            }

            // Handlers are removed from every player, not just the last devil, and each player's
            // scale is reset to 1 over RPC.
            foreach (var playerobject in PlayerManager.Players)
            {
                playerobject.Player.OnTombstoneInitialized -= OnTombstoneSpawned;
                playerobject.Player.OnPlayerInitialized -= OnPlayerInitialized;
                if (playerobject.Player.PlayerScaleController != null)
                {
                    playerobject.Player.PlayerScaleController.RpcSetPlayerScale(1.0f);
                }
            }

            RemoveStoredEffects();
            RpcReleaseEffect();
        }

        private void RemoveStoredEffects()
        {
            foreach (var kv in _lastingEffects)
            {
                kv.Key.Remove(kv.Value);
            }
        }

        private void OnUpdate()
        {
            // Counts seconds toward ConditionObjective before any visual checks, so time passes
            // even with no tomb.
            ConditionState += Time.deltaTime;
            if (_effect == null)
            {
                return;
            }

            if (_targetTomb == null)
            {
                return;
            }

            _effect.transform.position = _targetTomb.itemSpriteTransform.position;

            // A held tomb loses its rope and active devil; once it is put down, the rope is
            // rebuilt.
            if (_targetTomb.IsHeld)
            {
                DeactiveDevil();
            }
            else
            {
                if (_rope == null)
                {
                    ActiveDevil(_effect, _targetTomb);
                }
                else
                {
                    // Unity's overloaded null check catches a rope whose object was destroyed
                    // while the field still holds a reference.
                    if (_rope.gameObject == null)
                    {
                        _rope = null;
                        ActiveDevil(_effect, _targetTomb);
                    }
                }
            }
            // The effect is shown only while the tomb is active in the hierarchy.
            _effect.gameObject.SetActive(_targetTomb.gameObject.activeInHierarchy);
        }
    }
}
