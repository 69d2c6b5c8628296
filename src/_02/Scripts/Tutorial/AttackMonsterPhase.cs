/*
 * Counts how many times the local player damages monsters, as reported by the server-side damage
 * event, and feeds that count to the RepeatPhase base, which ends the phase at its target. The
 * handler is attached on start and detached on end, so hits outside the running phase aren't
 * counted.
 */
namespace _02.Scripts.Tutorial
{
    public class AttackMonsterPhase : RepeatPhase
    {
        private global::Player _player;

        protected override void OnStartPhase()
        {
            _player = LocalPlayer.Player;
            LivingEntityManager.OnServerDamageTaken += OnServerDamageTaken;
        }

        private void OnServerDamageTaken(IDamageTaker damageTaker, AttackEvent attackEvent)
        {
            if (_player != null && attackEvent.attacker == _player)
            {
                if (damageTaker is LivingEntity livingEntity && livingEntity.EntityType == EntityType.Monster)
                {
                    // Hits whose damage type has the Burn flag add nothing to the count.
                    if (!attackEvent.damageType.HasAnyFlag(DamageType.Burn))
                    {
                        CurrentRepeat.Value++;
                    }
                }
            }
        }

        protected override void OnEndPhase()
        {
            LivingEntityManager.OnServerDamageTaken -= OnServerDamageTaken;
        }
    }
}
