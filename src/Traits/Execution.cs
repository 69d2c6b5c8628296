/*
 * When the owning player kills an enemy, spawns a pooled networked black hole at the victim's
 * center, configured from the trait parameters. The death subscription lasts from command-side
 * apply to remove, and the handler does work only while the server is active.
 */
using CyvaVan.Util;
using Mirror;
using UnityEngine;

namespace Traits
{
    public class Execution : Trait
    {
        private readonly LazyResource<ExecutionBlackHole> _blackHole = "Network/BlackHole";

        /// <summary>
        /// Holds the most recently spawned black hole; it is checked, not cleared, when deciding
        /// whether another may spawn.
        /// </summary>
        private ExecutionBlackHole activeBlackHole;

        private float BlackHoleForce => Data.Params[0];
        private float Range => Data.Params[1];
        private float Damage => Data.Params[2];
        private float Duration => Data.Params[3];
        
        protected override void OnCmdApply()
        {
            GameEvent.Subscribe<InGameEvent.LivingEntity.DeathEvent>(OnDeath);
        }

        private void OnDeath(InGameEvent.LivingEntity.DeathEvent deathEvent)
        {
            if (!NetworkServer.active) return;
            if (Player == null) return;
            
            if(deathEvent.Attacker == null)
                return;

            if (deathEvent.Attacker != Player)
                return;

            // While the previous black hole is still active and enabled, further kills spawn
            // nothing.
            if(activeBlackHole != null && activeBlackHole.isActiveAndEnabled)
                return;

            var target = deathEvent.Target;
            if (!EntityType.Enemy.HasFlagNonAlloc(target.Data.EntityType)) return;

            var blackHole = NetworkPoolManager.Get(_blackHole.Value, target.CenterPos, Quaternion.identity);
            activeBlackHole = blackHole;
            blackHole.targetEntityType = Player.AttackTargets;
            blackHole.teamType = Player.Team;
            
            blackHole.blackHoleForce = BlackHoleForce;
            // Range is treated as a diameter: Range 6 gives a radius of 3, passed to both the
            // server setup and the client RPC.
            blackHole.blackHoleRadius = Range / 2f;
            blackHole.caster = Player;
            blackHole.damage = Damage;
            blackHole.ServerSetup(Range / 2f, Duration);
            blackHole.RpcInitialize(Player, Range / 2, BlackHoleForce, Duration);
            this.TriggerActivateTraitServer();
        }

        protected override void OnCmdRemove()
        {
            GameEvent.Unsubscribe<InGameEvent.LivingEntity.DeathEvent>(OnDeath);
        }
    }
}
