/*
 * Non-generic base of the trial conditions. It holds the condition parameters, the owning trial
 * badge, and two reactive values that callers can observe: completion and progress. On completion
 * it sets IsMissionComplete and tells the trial badge; Dispose releases both reactive values.
 */
#pragma warning disable CS0108 // Member hides inherited member; missing new keyword
#pragma warning disable CS0109 // Member does not hide an accessible member; new keyword is not required
using R3;
using Scripts.Missions;
using System;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;
namespace Badges.Trial.OvercomeConditions
{
    public abstract class OvercomeConditionBase : IDisposable
    {
        public abstract event Action OnMissionCompleted;
	    public TrialBadge TrialBadge { get; }
        public ReactiveProperty<bool> IsMissionComplete { get; } = new(false);
        public ReactiveProperty<float> MissionProgress { get; } = new(0f);
        protected float[] Params { get; }

        protected OvercomeConditionBase(TrialBadge trialBadge, float[] conditionParams)
        {
            Params = conditionParams;
            // Progress above 1 is written back as 1 from inside its own subscription, so an
            // overshoot such as 1.5 settles at 1. Values below 0 are left as they are.
            MissionProgress.Subscribe(MissionProgress, (x, missionProgress) =>
            {
	            if (x > 1f)
	            {
		            missionProgress.Value = 1f;
	            }
            });
	        this.TrialBadge = trialBadge;
        }
        public virtual void Dispose()
        {
            IsMissionComplete.Dispose();
            MissionProgress.Dispose();
        }

        protected virtual void OnComplete()
        {
            IsMissionComplete.Value = true;
            TrialBadge.OnConditionCompleted(this);
        }
    }
}
