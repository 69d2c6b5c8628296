/*
 * A trial condition that counts every eat by any player, whatever the item, and is met once the
 * count reaches the first condition parameter. The eat handlers are attached in the constructor
 * and detached in Dispose.
 */
#pragma warning disable CS0108 // Member hides inherited member; missing new keyword
#pragma warning disable CS0109 // Member does not hide an accessible member; new keyword is not required
using System;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;
namespace Badges.Trial.OvercomeConditions
{
	public class EatAnything : OvercomeConditionBase<int>
	{
		private float TargetCount => Params[0];
		
		public EatAnything(TrialBadge trialBadge, float[] conditionParams) : base(trialBadge, 0, conditionParams)
		{
			foreach (var playerObjectController in PlayerManager.Players)
			{
				playerObjectController.Player.ItemHolder.OnEatEvent += OnPlayerEat;
			}
		}

		public override void Dispose()
		{
			base.Dispose();
			foreach (var playerObjectController in PlayerManager.Players)
			{
				playerObjectController.Player.ItemHolder.OnEatEvent -= OnPlayerEat;
			}
		}

		private void OnPlayerEat(object sender, ItemEventArgs e)
		{
			MissionState++;
		}

		protected override bool MissionObjective(int state)
		{
			return state >= TargetCount;
		}

		protected override void OnMissionProgressUpdated(int state)
		{
			// TargetCount is a float, so this divides in floating point; with a target of 5, two
			// eats give 0.4.
			MissionProgress.Value = state / TargetCount;
		}
	}
}
