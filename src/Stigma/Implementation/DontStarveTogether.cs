/*
 * Deals periodic starvation damage to every player who keeps going without food, and counts
 * elapsed time toward the stigma's objective. On the server, OnCmdApply hooks each player's eat
 * and initialization events and starts a per-player async loop that adds frame time to
 * _playerNotEatTime. Once that passes a threshold, the loop deals damage whose interval shrinks
 * and amount grows as hunger lasts. Eating resets the timer and heals, and a revive starts a fresh
 * loop. On every client, OnRpcApply attaches a visual effect per player and a per-frame update
 * adds deltaTime to ConditionState; OnRpcRemove returns those effects to the pool.
 */
using System.Linq;
using Cysharp.Threading.Tasks;
using InGameEvent.LivingEntity;
using CyvaVan.GameLog;
using CyvaVan.Util;
using CyvaVan.Util.Preset;
using LastingEffects;
using MemoryPack;
using Mirror;
using Scripts.Core.Util;
using Scripts.Util;
using System.Collections.Generic;
using System;
using Unity.Mathematics;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Stigma.Implementation
{
    public class DontStarveTogether : Stigma<float>
    {
        protected override string UpgradeId => "Stigma_DontStarveTogether";
        protected override float InitialState => Data.Params[0];

        /// <summary>
        /// Hits begin after StarvationTimeThreshold seconds without food, then repeat every
        /// BaseDamageInterval seconds, shortened by IntervalReductionFactor per second of
        /// starvation down to MinDamageInterval.
        /// </summary>
        private const float BaseDamageInterval = 3.0f;
        private const float MinDamageInterval = 0.6f;
        private const float StarvationTimeThreshold = 2f;
        private const float IntervalReductionFactor = 0.1f;
        /// <summary>
        /// Damage per hit starts at BaseDamage and rises by one per DamageReductionFactor seconds
        /// of starvation, capped at MaxDamage.
        /// </summary>
        private const int BaseDamage = 3;
        private const int MaxDamage = 7;
        private const float DamageReductionFactor = 10f;
        /// <summary>
        /// Minimum seconds between two hungry speech bubbles for the same player.
        /// </summary>
        private const float MinNpcTextInterval = 10f;

        private readonly LazyAddressable<GameObject> _dontStarveTogetherEffect = new LazyAddressable<GameObject>("DontStarveTogetherEffect");
        private readonly LazyAddressable<GameObject> _hungryEffect = new LazyAddressable<GameObject>("HungryEffect");

        private float Duration => Data.Params[0];
        /// <summary>
        /// Keyed by player Id; holds the Time.time of that player's last hungry text.
        /// </summary>
        private readonly Dictionary<int, float> _lastNpcTextTime = new();
        /// <summary>
        /// Seconds since each player last ate, advanced by the damage loop and reset to 0 by eating
        /// or by a server-side revive.
        /// </summary>
        private readonly Dictionary<Player, float> _playerNotEatTime = new();
        /// <summary>
        /// Effects spawned on this client, returned to the pool by OnRpcRemove.
        /// </summary>
        private List<Effect> _activeEffects = new();

        protected override bool ConditionObjective(float state)
        {
            // The state holds elapsed seconds, so 125 seconds has a Minutes component of 2, which
            // meets a Duration of 2.
            return TimeSpan.FromSeconds(state).Minutes >= Duration;
        }

        protected override void OnCmdApply()
        {
            var players = PlayerManager.Players.Select(p => p.Player);

            foreach (var player in players)
            {
                if (player == null) continue;

                player.ItemHolder.OnEatEvent += OnEatEvent;
                player.OnPlayerInitialized += OnPlayerInitialized;
                // Fire-and-forget loop that ends when the player dies or RemoveCancellationToken
                // is cancelled.
                PlayerTakeDamageTask(player).Forget();
            }
        }

        protected override void OnRpcApply()
        {
            base.OnRpcApply();

            var players = PlayerManager.Players.Select(p => p.Player);

            foreach (var player in players)
            {
                _activeEffects.Add(NetworkSingleton<EffectManager>.Instance.CreateEffect(
                    _dontStarveTogetherEffect.Value,
                    player.CenterPos, Quaternion.identity, default,
                    -1, player.Center.gameObject, default,
                    Items.ValueModifyType.Fix, -1f,
                    Items.ValueModifyType.Fix, 0f));
            }

            // The update is tied to RemoveCancellationToken, so time stops accumulating once the
            // stigma is removed.
            Helpers.UpdateEventHelper.Create(() => OnUpdate(), PlayerLoopTiming.Update, RemoveCancellationToken);
        }

        private void OnUpdate()
        {
            ConditionState += Time.deltaTime;
        }

        private void OnPlayerInitialized(Player player, bool isRevive)
        {
            // Death ends the damage loop, so on revive the server zeroes the hunger timer and
            // starts a new loop, while each client reattaches the effect.
            if (isRevive)
            {
                if (NetworkServer.active)
                {
                    _playerNotEatTime[player] = 0f;
                    PlayerTakeDamageTask(player).Forget();
                }

                _activeEffects.Add(NetworkSingleton<EffectManager>.Instance.CreateEffect(
                    _dontStarveTogetherEffect.Value,
                    player.CenterPos, Quaternion.identity, default,
                    -1, player.Center.gameObject, default,
                    Items.ValueModifyType.Fix, -1f,
                    Items.ValueModifyType.Fix, 0f));
            }
        }

        private async UniTask PlayerTakeDamageTask(Player player)
        {
            // TryAdd keeps any existing entries; lastDamageTime starts at 0, so the first hit
            // comes as soon as the threshold and current interval have both passed.
            _playerNotEatTime.TryAdd(player, 0);
            _lastNpcTextTime.TryAdd(player.Id, 0);
            var lastDamageTime = 0f;

            while (player.IsDead is false && !RemoveCancellationToken.IsCancellationRequested)
            {
                // Runs once per frame because of the Yield at the end of each pass.
                _playerNotEatTime[player] += Time.deltaTime;

                if (_playerNotEatTime[player] > StarvationTimeThreshold)
                {
                    var starvationDuration = _playerNotEatTime[player] - StarvationTimeThreshold;
                    // Example: 12 s without food gives starvationDuration 10, an interval of
                    // max(0.6, 3 - 1) = 2 s and damage 3 + 1 = 4.
                    var currentInterval = CalculateDamageInterval(starvationDuration);
                    var currentDamage = CalculateDamageAmount(starvationDuration);

                    if (Time.time - lastDamageTime >= currentInterval && player.IsDead is false)
                    {
                        TryShowHungryNpcText(player, starvationDuration);
                        ApplyStarvationDamage(player, currentDamage);
                        lastDamageTime = Time.time;
                    }
                }
                await UniTask.Yield();
            }
        }

        protected override void OnCmdRemove()
        {
            var players = PlayerManager.Players.Select(p => p.Player);

            foreach (var player in players)
            {
                if (player == null) continue;

                // Exceptions from unsubscribing are swallowed so cleanup still reaches the
                // remaining players.
                try { player.ItemHolder.OnEatEvent -= OnEatEvent; } catch { }
                try { player.OnPlayerInitialized -= OnPlayerInitialized; } catch { }
                _playerNotEatTime.Remove(player);
            }

            _lastNpcTextTime.Clear();
        }

        private static float CalculateDamageInterval(float starvationDuration)
        {
            // The interval reaches its 0.6 s floor after 24 s of starvation (3 - 24 * 0.1).
            return Mathf.Max(MinDamageInterval, BaseDamageInterval - starvationDuration * IntervalReductionFactor);
        }

        private static int CalculateDamageAmount(float starvationDuration)
        {
            // The cast truncates, so 0–9.99 s gives 3, 10 s gives 4 and 40 s or more gives 7;
            // negative durations also clamp to 3.
            return Mathf.Clamp(BaseDamage + (int)(starvationDuration / DamageReductionFactor), BaseDamage, MaxDamage);
        }

        private void TryShowHungryNpcText(Player player, float starvationDuration)
        {
            // Entries start at 0, so the first text can appear only once Time.time is at least 10.
            var canShowNpcText = Time.time - _lastNpcTextTime[player.Id] >= MinNpcTextInterval;
            if (!ShouldShowHungryText(starvationDuration, canShowNpcText))
                return;

            var isVeryHungry = starvationDuration > 15;
            var hungryIndex = CalculateHungryIndex(isVeryHungry);

            RpcCreateNpcText(hungryIndex, isVeryHungry, player.Id);
            _lastNpcTextTime[player.Id] = Time.time;
        }

        private static bool ShouldShowHungryText(float starvationDuration, bool canShowNpcText)
        {
            // Each damage tick has a 20% chance of a text, and only after 5 s of starvation while
            // the cooldown allows it.
            return Random.value < 0.2f && starvationDuration > 5f && canShowNpcText;
        }

        private static int CalculateHungryIndex(bool isVeryHungry)
        {
            // Random.Range with ints excludes the upper bound, giving indexes 1–2 normally and 2–4
            // when very hungry; the index selects the Script_Hungry text key.
            return Random.Range(1, 3) + (isVeryHungry ? Random.Range(1, 3) : 0);
        }

        private void ApplyStarvationDamage(Player player, int damage)
        {
            // The player is both attacker and target of the starvation hit.
            var attackEvent = new AttackEvent
            {
                attacker = player,
                target = player,
                damage = damage,
                damageType = DamageType.Starvation
            };

            player.TakeDamage(attackEvent);
        }

        [ClientRpc]
        void RpcCreateNpcText(int hungryIndex, bool isVeryHungry, int playerId)
        {
            var player = PlayerManager.Players[playerId].Player;
            // The RPC reaches every client, but only the client that owns this player plays the
            // sound, effect and text.
            if (!player.isLocalPlayer) return;

            var text = new LanguageNetworkString($"Script_Hungry{hungryIndex}");

            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                SoundEnum = SoundEnum.Hungry,
                Position = player.CenterPos,
                Volume = 1,
                MinDistance = 0.2f,
                MaxDistance = 8,
                Pitch = isVeryHungry ? 1.2f : 1,
                IsRandomPitch = false,
            });

            // This effect is not added to _activeEffects, so OnRpcRemove does not return it.
            NetworkSingleton<EffectManager>.Instance.CreateEffect(
                _hungryEffect.Value,
                player.CenterPos, Quaternion.identity, default,
                -1, player.Center.gameObject, default,
                Items.ValueModifyType.Fix, -1f,
                Items.ValueModifyType.Fix, 0f);

            // Very hungry players get a shorter text (0.8) and text type 1 instead of 0.
            NetworkSingleton<NPCTextManager>.Instance.CreateLocalNPCText
                (
                    pos: player.CenterPos,
                    text: text,
                    length: isVeryHungry ? 0.8f : 1.0f,
                    npcTextType: (NPCTextType)(isVeryHungry ? 1 : 0)
                );
        }

        private void OnEatEvent(object sender, ItemEventArgs e)
        {
            // Items eaten by entities that are not players are ignored.
            var player = e.ItemHolder.CurrentEntity as Player;
            if (player is null)
                return;

            // Heals three times the current per-hit damage; eating before the threshold gives a
            // negative duration that clamps to 3, so the heal is at least 9.
            var lostHp = CalculateDamageAmount(_playerNotEatTime[player] - StarvationTimeThreshold) * 3;
            _playerNotEatTime[player] = 0;
            player.TakeHeal(new HealEvent(player, lostHp));
        }

        protected override void OnRpcRemove()
        {
            base.OnRpcRemove();

            foreach (var effect in _activeEffects)
            {
                // Skips effects that Unity already reports as destroyed, as well as null entries.
                if (!effect || effect is null)
                    continue;

                effect.ReturnToPool();
            }
        }
    }
}
