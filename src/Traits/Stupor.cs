/*
 * Counts hits the player takes while the trait is active and reports progress toward an evolution
 * threshold. It also toggles the player's stupor UI on apply and removal. Only direct damage
 * counts: trait, poison, burn and execution damage is ignored, and only the server increments the
 * count, and only for a permanent trait.
 */
using ZLinq;
using ZLinq.Linq;
using UnityEngine.UI;

namespace Traits
{
    public class Stupor : DarkTrait<int>
    {
        public const float FadeDuration = 0.5f;

        public override bool Weaved() => true;

        protected override int InitialState
        {
            get
            {
                return 0;
            }
        }
        /// <summary>
        /// Complete once the count reaches Params[0]; with a threshold of 20, the 20th counted hit
        /// finishes it.
        /// </summary>
        protected override bool MissionObjective(int state) => state >= EvolutionData.Params[0];

        protected override void GetNormalizedMissionProgress(int state)
        {
            // Progress is the count over the threshold, so 5 of 20 gives 0.25.
            MissionProgress.Value = state / EvolutionData.Params[0];
        }

        protected override void OnRpcApply()
        {
            base.OnRpcApply();

            foreach (var ui in UIManager.GetUIComponents<IStuporUI>())
            {
                if(ui.CheckOwner(Player))
                {
                    ui.StuporEnable();
                }
            }

            Player.OnClientDamageTaken += OnDamageTaken;

            TriggerActivateTrait(isLocal: true);
        }

        private void OnDamageTaken(AttackEvent attackEvent)
        {
            if (attackEvent.damageType.HasAnyFlag(DamageType.Trait) ||
            attackEvent.damageType.HasAnyFlag(DamageType.Poison) ||
            attackEvent.damageType.HasAnyFlag(DamageType.Burn) ||
            attackEvent.damageType.HasAnyFlag(DamageType.Execution))
            {
                return;
            }

            if (TraitType == TraitType.Permanent && Mirror.NetworkServer.active) MissionState++;
        }

        protected override void OnRpcRemove()
        {
            base.OnRpcRemove();
            // With no player, both the UI update and the damage unsubscription are skipped.
            if(Player == null)
            {
                return;
            }
            foreach(var ui in UIManager.GetUIComponents<IStuporUI>())
            {
                if(ui.CheckOwner(Player))
                {
                    ui.StuporDisable();
                }
            }
            TriggerActivateTrait(false);

            Player.OnClientDamageTaken -= OnDamageTaken;
        }
    }
}
