/*
 * A trial condition that sums the damage players deal with bare hands. It counts attacks where the
 * attacker is a Player holding the "Item_Hand" weapon and the damage type includes Melee. It hooks
 * each player's attack pre-processor chain and is met when the total reaches the first condition
 * parameter.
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
	public class FistDamage : OvercomeConditionBase<float>
	{
		public FistDamage(TrialBadge trialBadge, float[] conditionParams) : base(trialBadge, 0f, conditionParams)
		{
			foreach (var playerObjectController in PlayerManager.Players)
			{
				playerObjectController.Player.AttackPreProcessor.AddPreProcessor(OnPlayerAttack);
			}
		}
		public override void Dispose()
		{
			base.Dispose();
			foreach (var playerObjectController in PlayerManager.Players)
			{
				playerObjectController.Player.AttackPreProcessor.RemovePreProcessor(OnPlayerAttack);
			}
		}

		private void OnPlayerAttack(AttackEvent attackEvent)
        {
	        if (attackEvent.attacker is Player player)
	        {
		        var isHand = player.WeaponHandler.CurrentWeapon?.Data.Id=="Item_Hand";
		        if (isHand && attackEvent.damageType.HasFlag(DamageType.Melee))
			        MissionState += attackEvent.damage;
	        }
        }

        protected override bool MissionObjective(float state)
		{
			return state >= Params[0];
		}

		protected override void OnMissionProgressUpdated(float state)
		{
			MissionProgress.Value = state / Params[0];
		}
	}
}
