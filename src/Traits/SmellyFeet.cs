/*
 * Confuses living entities the player kicks, for a shorter time when they are on the player's
 * team.
 */
using Mirror;
using Protocols;
namespace Traits
{
    public class SmellyFeet : Trait
    {
        private Helpers.KickTraitHelper _kickTraitHelper;
        private float ConfuseTime => Data.Params[0];

        protected override void OnRpcApply()
        {
            Player.Kick.OnKickEntity += OnKick;
            _kickTraitHelper = Helpers.KickTraitHelper.Create(this, Player);
            _kickTraitHelper.RpcApply();
        }

        private void OnKick(AttackEvent attackEvent)
        {
            // Effects are added only where the server is active.
            if (!NetworkServer.active) return;
            if (attackEvent.target is LivingEntity le)
            {
                if (le.IsDead) return;
                if (le.Team == Player.Team)
                {
                    // Teammates get a quarter of ConfuseTime: with ConfuseTime 4 they are confused
                    // for 1 second and others for 4.
                    le.LastingEffectHolder.Add(new LastingEffects.ConfuseEffect(Player, ConfuseTime * 0.25f));
                }
                else
                {
                    le.LastingEffectHolder.Add(new LastingEffects.ConfuseEffect(Player, ConfuseTime));
                }

                // Activation is signaled for every living target that is not dead, teammate or
                // not.
                this.TriggerActivateTraitServer();
            }
        }

        protected override void OnRpcRemove()
        {
            if (Player)
                Player.Kick.OnKickEntity -= OnKick;
            
            _kickTraitHelper?.Dispose();
        }
    }
}
