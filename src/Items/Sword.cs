/*
 * Runs a sword whose hits are server-only arc attacks, at angle 0 on attack start plus any angle
 * given to AdditionalAttack, while its hologram direction hooks do nothing.
 */
using System;
using UnityEngine;

namespace Items
{
	public class Sword : NetworkWeapon, IAddableDirectionWeapon
	{
		public event Action OnAttackDirection;
		public void AdditionalAttack(float angle)
		{
			PlayerAttack.ArcAttack.Attack(angle);
		}

		public override void OnAttackStart()
		{
			if (!Mirror.NetworkServer.active)
			{
				return;
			}

			PlayerAttack.ArcAttack.Attack(0);
			OnAttackDirection?.Invoke();
		}
		
		public void OnAddDirection(HologramHandController hologramHandController)
		{
		}

		public void OnRemoveDirection(HologramHandController hologramHandController)
		{
		}
		public override bool Weaved() => true;
	}
}
