/*
 * A trial condition met by killing a boss while the number of dead players equals the second
 * condition parameter. It listens to the static client kill event from construction until Dispose,
 * and a single qualifying kill is enough.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;
#pragma warning disable CS0108 // Member hides inherited member; missing new keyword
#pragma warning disable CS0109 // Member does not hide an accessible member; new keyword is not required
namespace Badges.Trial.OvercomeConditions
{
	public class KillBossWithDeadTeam : OvercomeConditionBase<int>
	{
		private float TargetCount => Params[1];

		public KillBossWithDeadTeam(TrialBadge trialBadge, float[] conditionParams) : base(trialBadge, 0, conditionParams)
		{
			LivingEntityManager.OnClientKill += OnLivingEntityKill;
		}
		private void OnLivingEntityKill(AttackEvent e, int survivorCount)
		{
			if (e.target == null)
				return;
			// A null Player counts as alive. With a parameter of 2, a boss kill counts only when
			// exactly two players are dead, not one or three.
			if (PlayerManager.Players.Where(x=>x.Player?.IsDead ?? false).Count()!=TargetCount)
				return;
			if ((e.target.Data.EntityType&EntityType.Boss)!=0)
			{
				MissionState++;
			}
		}
		public override void Dispose()
		{
			base.Dispose();
			LivingEntityManager.OnClientKill -= OnLivingEntityKill;
		}

		protected override bool MissionObjective(int state)
		{
			if (state < 0)
				return false;
			return state >= 1;
		}

		protected override void OnMissionProgressUpdated(int state)
		{
			MissionProgress.Value = state / 1f;
		}
	}
}
