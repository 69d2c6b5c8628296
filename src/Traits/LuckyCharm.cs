/*
 * Adds a flat Luck bonus of Params[0] to the player while the trait is held, and plays the trait
 * activation each time the player raises a lucky event.
 */
using Helpers;

namespace Traits
{
    public class LuckyCharm : Trait
    {
        private StatHelper _statHelper;
        private float Amount => Data.Params[0];

        protected override void OnRpcApply()
        {
            _statHelper = StatHelper.Create(StatType.Luck, new StatModifierAdditive(this, Amount));
            _statHelper.ApplyTo(Player);
            Player.OnLuckyEvent += OnLuckyEvent;
        }

        private void OnLuckyEvent(object sender, LuckEventArgs e)
        {
            this.TriggerActivateTrait();
        }

        protected override void OnRpcRemove()
        {
            _statHelper.RemoveFrom(Player);
            Player.OnLuckyEvent -= OnLuckyEvent;
        }
    }
}
