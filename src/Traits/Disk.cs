/*
 * Halves the player's roll chance while the trait is held and stuns the player each time they
 * roll. When the trait is permanent, every roll also counts toward its mission. Apply and remove
 * are paired: the server alone creates, adds and removes the stat modifier. Every peer hooks the
 * roll event, but only the server acts on it.
 */
using Cysharp.Threading.Tasks;
using Helpers;
using Hit;
using CyvaVan.Util;
using Manager;
using Mirror;
using Scripts.Util;
using UnityEngine;

namespace Traits
{
    public class Disk : DarkTrait<int>
    {
        float StunDuration => Data.Params[0];
        /// <summary>
        /// Holds the exact instance that was added, so OnRpcRemove can take it off again; it is
        /// only set on the server.
        /// </summary>
        private StatModifierMultiplicative _statModifierMultiplicative;

        protected override void OnRpcApply()
        {
            base.OnRpcApply();
            if (NetworkServer.active)
            {
                // A multiplicative factor of 0.5 turns a roll chance of 0.4 into 0.2 while
                // attached.
                _statModifierMultiplicative = new StatModifierMultiplicative(this, 0.5f);
                Player.PlayerStat.RollChance.AddStatModifier(_statModifierMultiplicative);
            }
            Player.PlayerRoll.OnRpcRoll += OnRpcRoll;
        }

        protected override void OnRpcRemove()
        {
            base.OnRpcRemove();
            if (NetworkServer.active)
            {
                Player.PlayerStat.RollChance.RemoveStatModifier(_statModifierMultiplicative);
            }
            Player.PlayerRoll.OnRpcRoll -= OnRpcRoll;
        }

        private void OnRpcRoll(Vector3 direction)
        {
            if(NetworkServer.active)
            {
                Player.LastingEffectHolder.Add(new LastingEffects.StunEffect(Player, StunDuration));
                this.TriggerActivateTraitServer();
                // Only permanent traits advance the mission; each roll adds one to the state that
                // MissionObjective checks.
                if(TraitType == TraitType.Permanent)
                    ++MissionState;
            }
        }

        protected override int InitialState => 0;
        protected override bool MissionObjective(int state)
        {
            // With a goal parameter of 5, the objective is met on the fifth counted roll.
            return state >= EvolutionData.Params[0];
        }

        protected override void GetNormalizedMissionProgress(int state)
        {
            MissionProgress.Value = state / EvolutionData.Params[0];
        }
    }
}
