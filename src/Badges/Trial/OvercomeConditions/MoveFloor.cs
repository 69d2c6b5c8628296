/*
 * Trial condition that counts floor changes reported by the Underworld's CurrentFloor stream and
 * is met once the count reaches the first parameter. Progress is count divided by target, e.g. 1
 * of 4 gives 0.25.
 */
#nullable enable

using System;
using ContentConstant;
using R3;
using UnityEngine;

namespace Badges.Trial.OvercomeConditions
{
    public class MoveFloor : OvercomeConditionBase<int>
    {
        readonly IDisposable _subscription;

        float TargetCount => Params[ 0 ];

        public MoveFloor(TrialBadge trialBadge, float[] conditionParams) : base(trialBadge, 0, conditionParams)
        {
            // Skip(1) drops the first value emitted, so only later floor changes count; disposed
            // in Dispose.
            _subscription = NetworkSingleton<Floor.Underworld>.Instance.CurrentFloor.Skip(1).Subscribe(OnFloorChanged);
        }

        void OnFloorChanged(uint floor)
        {
            ++MissionState;
        }

        public override void Dispose()
        {
            base.Dispose();
            _subscription?.Dispose();
        }

        protected override bool MissionObjective(int state) => state >= TargetCount;

        protected override void OnMissionProgressUpdated(int state) => MissionProgress.Value = state / TargetCount;
    }
}
