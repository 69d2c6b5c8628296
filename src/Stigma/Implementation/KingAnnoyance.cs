/*
 * Confuses the king player for a number of days set by Params[0]. OnCmdApply attaches a confuse
 * effect to the first player whose IsKing is set and keeps it in _confuseEffect. OnCmdRemove finds
 * the king again and removes that same instance.
 */
using LastingEffects;

namespace Stigma.Implementation
{
    public class KingAnnoyance : DayFloorStigma
    {
        protected override string UpgradeId => "Stigma_KingAnnoyance";
        protected override int DurationInDays => (int)Data.Params[0];
        
        LastingEffects.ConfuseEffect _confuseEffect;
        protected override void OnCmdApply()
        {
            foreach (var playerController in PlayerManager.Players)
            {
                if (playerController == null || playerController.Player.IsKing == false)
                {
                    continue;
                }

                var kingPlayer = playerController.Player;
                // The effect is built with infinite duration, and its lifetime is left to
                // AddForDay with DurationInDays.
                _confuseEffect = new ConfuseEffect(playerController.Player, float.PositiveInfinity);
                kingPlayer.LastingEffectHolder.AddForDay(_confuseEffect, DurationInDays);
                break;
            }
        }

        protected override void OnCmdRemove()
        {
            foreach (var playerController in PlayerManager.Players)
            {
                if (playerController == null || playerController.Player.IsKing == false)
                {
                    continue;
                }

                var kingPlayer = playerController.Player;
                
                if(_confuseEffect == null)
                    break;
                kingPlayer.LastingEffectHolder.Remove(_confuseEffect);
                break;
            }
        }
    }
}
