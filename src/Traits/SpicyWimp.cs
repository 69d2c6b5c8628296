/*
 * Gives the player a spicy lasting effect each time they eat, built from three trait parameters,
 * and takes it off again when the trait is removed.
 */
using Protocols;

namespace Traits
{
    public class SpicyWimp : Trait
    {
        private float Duration => Data.Params[0];
        private float Distance => Data.Params[1];
        private float FlameDuration => Data.Params[2];

        private LastingEffects.SpicyEffect _spicyEffect;

        protected override void OnRpcApply()
        {
            Player.ItemHolder.OnEatEvent += OnEatEvent;
        }

        private void OnEatEvent(object sender, ItemEventArgs e)
        {
            // Each meal replaces the stored reference, so removal takes off only the most recent
            // effect.
            _spicyEffect = new LastingEffects.SpicyEffect(Player, Duration, Distance, FlameDuration);
            Player.LastingEffectHolder.Add(_spicyEffect);
        }

        protected override void OnRpcRemove()
        {
            Player.ItemHolder.OnEatEvent -= OnEatEvent;

            if (_spicyEffect != null)
            {
                Player.LastingEffectHolder.Remove(_spicyEffect);
                _spicyEffect = null;
            }
        }
    }
}
