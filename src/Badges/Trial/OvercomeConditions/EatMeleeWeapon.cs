/*
 * A trial condition that counts eaten items carrying a NetworkWeapon whose type has the Melee
 * flag. It is met when the count reaches the first condition parameter. The eat handlers are
 * attached in the constructor and removed in Dispose.
 */
#pragma warning disable CS0108 // Member hides inherited member; missing new keyword
#pragma warning disable CS0109 // Member does not hide an accessible member; new keyword is not required
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;
namespace Badges.Trial.OvercomeConditions
{
	public class EatMeleeWeapon : OvercomeConditionBase<int>
	{
		public EatMeleeWeapon(TrialBadge trialBadge, float[] conditionParams) : base(trialBadge, 0, conditionParams)
		{
			foreach (var player in PlayerManager.Players.Select(x=>x.Player))
			{
				player.ItemHolder.OnEatEvent+=OnEat;
			}
		}

		public override void Dispose()
		{
			base.Dispose();
			foreach (var player in PlayerManager.Players.Select(x=>x.Player))
			{
				player.ItemHolder.OnEatEvent-=OnEat;
			}
		}

		private void OnEat(object sender, ItemEventArgs e)
		{
			// Type is tested as a bit mask, so a weapon that has Melee among other type flags
			// still counts.
			if(e.Item.TryGetComponent<NetworkWeapon>(out var weapon)&&(weapon.Data.Type&Data.Weapons.WeaponType.Melee)!=0)
			{
				MissionState++;
			}
		}

		protected override bool MissionObjective(int state)
		{
			return state >= Params[0];
		}
		protected override void OnMissionProgressUpdated(int state)
		{
			MissionProgress.Value = state / Params[0];
		}
	}
}
