/*
 * Gives the player a stomachache lasting effect each time they eat, using the Duration and
 * FartHoldingTime parameters, and removes the latest one when the trait is removed.
 */
using Protocols;

namespace Traits
{
    public class Stomachache : Trait
    {
        private float Time => Data.Params[0];
        private float Duration => Data.Params[1];
        private float FartHoldingTime => Data.Params[2];

        private LastingEffects.StomachacheEffect _stomachacheEffect;

        protected override void OnRpcApply()
        {
            // Every entry point returns early when Player is null, so apply, eat and remove do
            // nothing without a player.
            if (Player == null) return;
            Player.ItemHolder.OnEatEvent += OnEatEvent;
        }

        private void OnEatEvent(object sender, ItemEventArgs e)
        {
            if (Player == null) return;
            _stomachacheEffect = new LastingEffects.StomachacheEffect(Player, Duration, FartHoldingTime);
            Player.LastingEffectHolder.Add(_stomachacheEffect);
        }

        protected override void OnRpcRemove()
        {
            if (Player == null) return;
            Player.ItemHolder.OnEatEvent -= OnEatEvent;

            if (_stomachacheEffect != null)
            {
                Player.LastingEffectHolder.Remove(_stomachacheEffect);
                _stomachacheEffect = null;
            }
        }
    }
}
