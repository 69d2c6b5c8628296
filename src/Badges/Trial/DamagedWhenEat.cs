/*
 * A trial badge that hurts players for eating. Applying it on the command side hooks every
 * player's eat event, and each eat makes the eating player take Starvation damage equal to the
 * first badge parameter. Removal unhooks the same handlers.
 */
#pragma warning disable CS0108 // Member hides inherited member; missing new keyword
#pragma warning disable CS0109 // Member does not hide an accessible member; new keyword is not required
using System;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;
namespace Badges.Trial
{
	public class DamagedWhenEat : TrialBadge
	{
		protected override string UpgradeId => "Badge_DamagedWhenEat";
		protected float Damage => Data.Params[0];
		protected override void OnCmdApply()
		{
			base.OnCmdApply();
			foreach (var playerObjectController in PlayerManager.Players)
			{
				// Null entries in the player list are skipped both here and on removal.
				if (playerObjectController==null)
					continue;
				playerObjectController.Player.ItemHolder.OnEatEvent+=OnEatEvent;
			}
		}
		private void OnEatEvent(object sender, ItemEventArgs e)
		{
			if (e.ItemHolder==null||e.ItemHolder.CurrentEntity==null)
				return;
			var player = e.ItemHolder.CurrentEntity as Player;
			if(player==null)
				return;
			// The player is both attacker and target, so the damage comes from itself.
			var attackEvent = new AttackEvent
			{
				attacker = player,
				target = player,
				damage = Damage,
				damageType = DamageType.Starvation
			};
			player.TakeDamage(attackEvent);
		}

		protected override void OnCmdRemove()
		{
			base.OnCmdRemove();
			foreach (var playerObjectController in PlayerManager.Players)
			{
				if (playerObjectController==null)
					continue;
				playerObjectController.Player.ItemHolder.OnEatEvent-=OnEatEvent;
			}
		}
	}
}
