/*
 * Widens the player's experience pickup range by Params[0] and plays the trait activation whenever
 * experience goes up.
 */
namespace Traits
{
    public class Magnet : Trait
    {
        private float _previousExp;
        public float CollectRange => Data.Params[0];

        /// <summary>
        /// The range modifier is added on the command side; both remove paths drop it by source.
        /// </summary>
        protected override void OnCmdApply()
        {
            Player.PlayerStat.ExpEarnRange.AddStatModifier(new StatModifierAdditive(this, CollectRange));
        }

        protected override void OnRpcApply()
        {
            base.OnRpcApply();
            Player.PlayerLevel.OnExpChanged += OnExpChanged;
            _previousExp = Player.PlayerLevel.Exp;
        }

        protected override void OnRpcRemove()
        {
            base.OnRpcRemove();
            Player.PlayerStat.ExpEarnRange.RemoveStatModifierFromSource(this);
            Player.PlayerLevel.OnExpChanged -= OnExpChanged;
        }

        private void OnExpChanged(int obj)
        {
            // Only increases trigger: going from 40 to 55 exp fires the activation, while any drop
            // does not.
            if(Player.PlayerLevel.Exp - _previousExp > 0 )
                this.TriggerActivateTrait();
            _previousExp = Player.PlayerLevel.Exp;
        }

        protected override void OnCmdRemove()
        {
            Player.PlayerStat.ExpEarnRange.RemoveStatModifierFromSource(this);
        }
    }
}
