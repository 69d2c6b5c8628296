/*
 * Grants the owning player temporary move-speed and attack-speed boosts whenever that player lands
 * a critical hit. It listens to server-side damage events from apply until remove.
 */
using DescriptionLocalization;
using Mirror;
using Runtime.Player;

namespace Traits
{
    public class Excited : Trait
    {
        /// <summary>
        /// Params hold, in order, the move-speed multiplier, the attack-speed multiplier and the
        /// effect duration in seconds.
        /// </summary>
        private float MoveSpeedMultiplier => Data.Params[0];
        private float AttackSpeedMultiplier => Data.Params[1];
        private float Time => Data.Params[2];
        
        protected override void OnRpcApply()
        {
            LivingEntityManager.OnServerDamageTaken += OnServerDamageTaken;
        }

        private void OnServerDamageTaken(IDamageTaker taker, AttackEvent attackEvent)
        {
            if(attackEvent.attacker != Player)
                return;
            if (Player == null) return;

            // Each critical hit adds a fresh pair of effects lasting Time seconds and passes the
            // same duration to the activation trigger.
            if (attackEvent.isCritical)
            {
                this.TriggerActivateTraitServer(Time);
                Player.LastingEffectHolder.Add(new LastingEffects.HasteEffect(Player, Time, MoveSpeedMultiplier));
                Player.LastingEffectHolder.Add(new LastingEffects.SwiftnessEffect(Player, Time, AttackSpeedMultiplier));
            }
        }

        protected override void OnRpcRemove()
        {
            LivingEntityManager.OnServerDamageTaken -= OnServerDamageTaken;
        }
    }
}
