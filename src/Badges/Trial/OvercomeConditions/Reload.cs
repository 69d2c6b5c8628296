/*
 * A trial condition that counts reloads of projectile weapons held by players and is met when the
 * count reaches the first condition parameter. OnReload stays attached only to each player's
 * current weapon and moves whenever that weapon changes.
 */
#pragma warning disable CS0108 // Member hides inherited member; missing new keyword
#pragma warning disable CS0109 // Member does not hide an accessible member; new keyword is not required
using R3;
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;
namespace Badges.Trial.OvercomeConditions
{
	public class Reload : OvercomeConditionBase<int>
	{
		private int ReloadCount => (int)Params[0];

		public Reload(TrialBadge trialBadge, float[] conditionParams) : base(trialBadge, 0, conditionParams)
		{
			foreach (var player in PlayerManager.Players.Select(x=>x.Player))
			{
				// Pairwise emits only after a second value arrives, so the weapon already held is
				// hooked by hand here, with no old weapon.
				OnWeaponChanged((null, player.WeaponHandler.ReactiveCurrentWeapon.Value));
				player.WeaponHandler.ReactiveCurrentWeapon.Pairwise().Subscribe(OnWeaponChanged).AddTo(ref DisposableBag);
			}
		}

		public override void Dispose()
		{
			base.Dispose();
			foreach (var player in PlayerManager.Players.Select(x=>x.Player))
			{
				// The weapon-change subscriptions end in base.Dispose, so only the weapon
				// currently held still carries the handler.
				if (player.WeaponHandler.ReactiveCurrentWeapon.Value is ProjectileWeapon projectileWeapon)
				{
					projectileWeapon.OnReloadEvent -= OnReload;
				}
			}
		}

		private void OnWeaponChanged((NetworkWeapon oldWeapon, NetworkWeapon newWeapon) pair)
		{
			var (oldWeapon, newWeapon) = pair;
			if (oldWeapon is ProjectileWeapon oldProjectileWeapon)
			{
				oldProjectileWeapon.OnReloadEvent -= OnReload;
			}
			if (newWeapon == null) return;
			if (newWeapon is not ProjectileWeapon newProjectileWeapon)
				return;
			newProjectileWeapon.OnReloadEvent += OnReload;
		}
        private void OnReload()
		{
			MissionState++;
		}

		protected override bool MissionObjective(int state)
		{
			return state >= ReloadCount;
		}
		
		protected override void OnMissionProgressUpdated(int state)
		{
			// The cast avoids integer division; with 4 reloads required, 3 reloads give 0.75
			// rather than 0.
			MissionProgress.Value = (float)state / ReloadCount;
		}
	}
}
