/*
 * For a set number of days, gives the player returned by PlayerManager.Daddy an unlimited
 * swiftness effect scaled by the second data parameter. The same effect instance is added again
 * whenever that player is initialized through a revive. Removal takes the effect off and
 * unsubscribes from the initialization event.
 */
using LastingEffects;

namespace Stigma.Implementation
{
    public class RunningKing : DayFloorStigma
    {
        private SwiftnessEffect swiftnessEffect;

        protected override string UpgradeId => "Stigma_RunningKing";
        protected override int DurationInDays => (int)Data.Params[0];
        private float SpeedMultiplier => Data.Params[1];

        protected override void OnCmdApply()
        {
            Player daddy = PlayerManager.Daddy;
            
            if (daddy != null)
            {
                swiftnessEffect = new SwiftnessEffect(daddy, float.PositiveInfinity, SpeedMultiplier);
                    
                daddy.LastingEffectHolder.Add(swiftnessEffect);

                // Subscribes only when a Daddy player existed at apply time.
                daddy.OnPlayerInitialized += OnKingInitialized;
            }
        }
        
        private void OnKingInitialized(Player player, bool isRevive)
        {
            // Initializations that are not revives are ignored.
            if (!isRevive) return;
            if (swiftnessEffect != null) player.LastingEffectHolder.Add(swiftnessEffect);
        }

        protected override void OnCmdRemove()
        {
            Player daddy = PlayerManager.Daddy;
            
            // If there is no Daddy player at removal time, nothing is undone.
            if (daddy != null && swiftnessEffect != null)
            {
                daddy.LastingEffectHolder.Remove(swiftnessEffect);
                daddy.OnPlayerInitialized -= OnKingInitialized;
            }
        }
        
        public override bool Weaved() => true;
    }
}
