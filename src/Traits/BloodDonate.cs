/*
 * Drains the owner's health to heal nearby wounded players whose health is below the owner's. A
 * UniTask loop ticks every BloodDonateRate seconds and, on the server, moves 1 health from the
 * owner to each qualifying player. A per-frame update keeps one pooled visual effect per
 * qualifying player in _effectDict, creating effects as players meet the conditions and releasing
 * them when they stop meeting them. Both loops end through TraitCancellationToken, and removal
 * releases any effects still held. When the trait is permanent, each transfer adds 1 to the
 * mission state.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Helpers;
using CyvaVan.Util;
using CyvaVan.Util.Preset;
using Mirror;
using UnityEngine;

namespace Traits
{
    public class BloodDonate : DarkTrait<float>
    {
        private static readonly LazyResource<BloodDonateEffect> BloodDonateEffect =
            new("Prefab/TraitEffect/BloodDonate/BloodDonateEffect");

        /// <summary>
        /// Seconds between transfers in UpdateTask, taken from the first trait parameter.
        /// </summary>
        private float BloodDonateRate => Data.Params[0];

        /// <summary>
        /// Holds one live effect per recipient, so its keys also record which players are currently
        /// linked.
        /// </summary>
        private readonly Dictionary<Player, BloodDonateEffect> _effectDict = new();

        protected override float InitialState => 0.0f;
        /// <summary>
        /// The mission completes once the transfer count reaches the first evolution parameter, and
        /// progress is that ratio, e.g. 5 transfers against 20 gives 0.25.
        /// </summary>
        protected override bool MissionObjective(float state) => state >= EvolutionData.Params[0];

        protected override void GetNormalizedMissionProgress(float state)
        {
            MissionProgress.Value = state / EvolutionData.Params[0];
        }

        private bool _traitActivated;

        protected override void OnRpcApply()
        {
            base.OnRpcApply();
            UpdateTask().Forget();
            UpdateEventHelper.Create(OnUpdate, PlayerLoopTiming.Update, TraitCancellationToken);
        }

        protected override void OnRpcRemove()
        {
            base.OnRpcRemove();

            // Every live effect is released before the references are dropped.
            foreach (var effect in _effectDict.Values)
                effect.Release();

            _effectDict.Clear();
        }

        private void OnUpdate()
        {
            foreach (var target in PlayerManager.Players)
            {
                var targetPlayer = target.Player;
                // This returns rather than continues, so a missing owner ends the whole pass.
                if (Player == null)
                    return;

                if (targetPlayer == Player)
                    continue;
                //사거리 밖인 경우
                if (target.transform.position.SqrDistanceCheck(Player.PlayerFootTransform.position, 2) !=
                    Compare.Same || targetPlayer.IsDead || targetPlayer.Health >= targetPlayer.Stat.MaxHealth.Value ||
                    targetPlayer.Health >= Player.Health)
                {
                    // A player who fails any condition (range, dead, full health, or health not
                    // below the owner's) loses their effect, and deactivation fires only when an
                    // effect was actually removed.
                    if (_effectDict.TryGetValue(targetPlayer, out var effect))
                    {
                        effect.Release();
                        _effectDict.Remove(targetPlayer);
                        TriggerDeactivateTrait();
                    }

                    continue;
                }

                // A player who is already linked keeps their effect, so activation fires once for
                // each newly qualifying player.
                if (_effectDict.ContainsKey(targetPlayer))
                    continue;
                
                TriggerActivateTrait(true);
                    
                var effectObject = PoolManager.Get<BloodDonateEffect>(BloodDonateEffect.Value);
                effectObject.Target = targetPlayer.Center;
                effectObject.Owner = Player.Center;
                // Effect speed is the reciprocal of the transfer interval, e.g. a 0.5 s rate gives
                // speed 2.
                effectObject.Speed = 1 / BloodDonateRate;
                _effectDict.Add(targetPlayer, effectObject);
            }
        }

        private async UniTask UpdateTask()
        {
            while (!TraitCancellationToken.IsCancellationRequested)
            {
                // The loop waits first, so the first transfer comes one full interval after apply.
                await UniTask.WaitForSeconds(BloodDonateRate, false, cancellationToken: TraitCancellationToken);

                if (Player == null)
                    continue;

                // The owner is included here but can never donate to itself, because its health is
                // never below its own.
                foreach (var target in PlayerManager.Players)
                    EvaluateBloodDonation(target);
            }
        }

        private void EvaluateBloodDonation(PlayerObjectController playerObjectController)
        {
            // These checks mirror OnUpdate's, so the visual link and the actual transfer follow
            // the same conditions.
            if (playerObjectController.transform.position.SqrDistanceCheck(Player.PlayerFootTransform.position, 2) !=
                Compare.Same)
                return;

            var other = playerObjectController.Player;

            if (other.IsDead)
                return;

            if (other.Health >= other.Stat.MaxHealth.Value)
                return;

            if (other.Health < Player.Health)
            {
                HandleBloodDonation(other);
                return;
            }

            _traitActivated = false;
        }

        private void HandleBloodDonation(Player player)
        {
            // Only the server moves health; clients running the same loop stop here.
            if (!NetworkServer.active)
                return;

            if (!_traitActivated)
            {
                _traitActivated = true;
            }

            // Heals the recipient by 1, then hurts the owner by 1 as trait damage with no
            // knockback.
            player.TakeHeal(new HealEvent(Player, 1.0f));
            var attackEvent = new AttackEventBuilder(Player, 1.0f)
                .SetDamageType(DamageType.Trait)
                .SetTarget(Player)
                .SetKnockBackTime(0.0f)
                .Build();
            Player.TakeDamage(attackEvent);

            //미션 진행도 증가
            if (TraitType == TraitType.Permanent)
                MissionState += 1.0f;
        }
    }
}
