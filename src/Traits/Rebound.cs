/*
 * Pushes the player back with a self-inflicted knockback whenever they attack, kick or smash. Each
 * push counts toward a dark-trait mission, and the mission is met once the count reaches the first
 * evolution parameter. Kick and smash push along the facing axis, and a normal attack pushes
 * opposite the facing direction.
 */
using Attacks;
using Data.Trait;
using DG.Tweening;

namespace Traits
{
    public partial class Rebound : DarkTrait<int>
    {
        private float Force => Data.Params[0];
        private float KnockBackDuration => Data.Params[1];
        protected override int InitialState => 0;

        /// <summary>
        /// With a required count of 5, the fifth counted knockback meets the mission.
        /// </summary>
        protected override bool MissionObjective(int state) => state >= EvolutionData.Params[0];
        protected override void GetNormalizedMissionProgress(int state) => MissionProgress.Value = state / EvolutionData.Params[0];

        protected override void OnRpcApply()
        {
            base.OnRpcApply();

            Player.Attack.OnAttack += OnClientAttackPreProcess;
            Player.Kick.OnKickEvent += OnKickPreProcess;
            Player.Attack.OnSmashEvent += OnClientSmashPreProcess;
        }

        protected override void OnRpcRemove()
        {
            base.OnRpcRemove();
            
            Player.Attack.OnAttack -= OnClientAttackPreProcess;
            Player.Kick.OnKickEvent -= OnKickPreProcess;
            Player.Attack.OnSmashEvent -= OnClientSmashPreProcess;
        }

        private void OnKickPreProcess(UnityEngine.Vector3 obj)
        {
            var direction = UnityEngine.Vector3.right * Player.Watching.IsWatchingLeft.ToResult(false);
            ApplyKnockBack(direction);
        }

        private void OnClientSmashPreProcess()
        {
            var direction = UnityEngine.Vector3.right * Player.Watching.IsWatchingLeft.ToResult(false);
            ApplyKnockBack(direction);
        }

        private void OnClientAttackPreProcess()
        {
            // Reversing the normalized watching direction pushes the player away from where they
            // aim.
            var direction = Player.Watching.direction.normalized * -1f;
            ApplyKnockBack(direction);
        }

        private void ApplyKnockBack(UnityEngine.Vector3 direction)
        {
            // Only the server counts progress, and only for the permanent form of the trait.
            if (TraitType == TraitType.Permanent && Mirror.NetworkServer.active) MissionState++;
            // The owning client alone applies the movement, so the push happens once.
            if (!Player.isOwned) return;
            
            this.TriggerActivateTrait();

            // The player is both attacker and target. The direction vector is multiplied by Force,
            // so a unit direction with Force 4 gives a push of length 4 lasting KnockBackDuration.
            var attackEvent = new AttackEventBuilder().SetAttacker(Player).SetTarget(Player).SetStrength(Force)
                .SetDirection(direction * Force).SetKnockBackTime(KnockBackDuration);

            Player.Move.KnockBack(attackEvent.Build());
        }
    }
}
