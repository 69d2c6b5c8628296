/*
 * Sets every player's roll cooldown to zero and completes once enough time has built up. After RPC
 * apply, each frame's delta time is added to the condition state until the removal token cancels
 * the update. The objective compares the minutes part of that state in seconds with the first data
 * parameter.
 */
using System;
using Helpers;

namespace Stigma.Implementation
{
    public class RollTime : Stigma<float>
    {
        protected override string UpgradeId => "Stigma_RollTime";
        protected override float InitialState => Data.Params[0];
        private float Duration => Data.Params[0];

        protected override bool ConditionObjective(float state)
        {
            // TimeSpan.Minutes is the minutes part (0–59), not the total minutes. The state also
            // starts at Params[0] seconds, so Params[0] = 3 starts at 3 s and is met once the
            // state reaches 180 s.
            return TimeSpan.FromSeconds(state).Minutes >= Duration;
        }
        
        protected override void OnRpcApply()
        {
            UpdateEventHelper.Create(OnUpdate, cancellationToken: RemoveCancellationToken);
        }
        
        private void OnUpdate()
        {
            ConditionState += UnityEngine.Time.deltaTime;
        }

        protected override void OnCmdApply()
        {
            foreach (PlayerObjectController playerObjectController in PlayerManager.Players)
            {
                // A multiplicative factor of 0 removes the cooldown. Using this instance as the
                // source lets RemoveStatModifierFromSource find the modifier later.
                playerObjectController.Player.PlayerStat.RollCoolTime.AddStatModifier(
                    new StatModifierMultiplicative(this, 0f, StatOrderType.Multiply));
            }
        }

        protected override void OnCmdRemove()
        {
            foreach (PlayerObjectController playerObjectController in PlayerManager.Players)
            {
                playerObjectController.Player.PlayerStat.RollCoolTime.RemoveStatModifierFromSource(this);
            }
        }
        
        public override bool Weaved() => true;
    }
}
