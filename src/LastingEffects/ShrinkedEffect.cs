/*
 * Shrinks the holder by a factor f: the server removes any GiantEffect, scales stats and size and
 * locks weapon types under this effect's ID, and the local player's client also tightens the
 * camera's orthographic size. Removal undoes both by source and unlocks under the same ID.
 */
using Data.Weapons;
using CyvaVan.Data;
using Scripts.Util;
using UnityEngine;

namespace LastingEffects
{
	public class ShrinkedEffect : LastingEffect
	{
		private LocalCalculatedValue.Calculator _calculator;
		private Player _player;
		private static string ID => "StatusEffect_Shrinked_25";

		public ShrinkedEffect() { }

		public ShrinkedEffect(Entity attacker, float duration, float shrinkFactor)
		{
			var data = Database.Search<Data.StatusEffect>(ID);
			SetParameters(data, attacker, duration, new[] { shrinkFactor }, 0, DamageType.None);
		}

		private float ShrinkFactor => Parameters[0];

		public override void OnCmdApply()
		{
			var damageCorrectionFactor = 1.0f / ShrinkFactor;

			// ToArray takes a snapshot so GiantEffects can be removed inside the loop.
			foreach (var e in Holder.Effects.ToArray())
			{
				if (e is GiantEffect)
					Holder.Remove(e);
			}

			// With f = 2, attack damage and max health become ×0.5, attack speed ×2, move speed
			// ×max(0.8, 1) = 1 and size 0.5; move speed only rises once f is above 2.5.
			Holder.Entity.Stat.AttackDamage.AddStatModifier(new StatModifierMultiplicative(this, damageCorrectionFactor, StatOrderType.SecondLayer));
			Holder.Entity.Stat.AttackSpeed.AddStatModifier(new StatModifierMultiplicative(this, ShrinkFactor, StatOrderType.SecondLayer));
			Holder.Entity.Stat.MoveSpeed.AddStatModifier(new StatModifierMultiplicative(this, Mathf.Max(ShrinkFactor / 2.5f, 1f), StatOrderType.SecondLayer));

			Holder.Entity.Stat.MaxHealth.AddStatModifier(new StatModifierMultiplicative(this, damageCorrectionFactor, StatOrderType.SecondLayer));
			Holder.Entity.ScaleController.ChangeScale(Vector3.one * damageCorrectionFactor, this);

			if (Holder.Entity is Player player)
				player.RpcLockWeapon(ID, WeaponType.Melee | WeaponType.Ranged | WeaponType.GravityBullet);
		}

		public override void OnRpcApply()
		{
			base.OnRpcApply();
			if (Holder?.Entity is Player && Holder.Entity.isLocalPlayer)
			{
				// The camera multiplier is 2/f clamped to 0..1, so f = 2 gives 1 and f = 4 gives
				// 0.5.
				_calculator = new LocalCalculatedValue.Calculator(this, Mathf.Clamp01(1 / ShrinkFactor * 2), CalculateTypeEnum.Multiply, CalculatorOrderType.Default);
				Define.CinemachineCamera?.OrthographicSizeValue.AddCalculator(_calculator,0.9f);
				// _player is only set where the calculator was added, so OnRpcRemove removes it
				// only on that client.
				_player = (Player)Holder.Entity;
			}
		}

		#region RemoveSet

		public override void OnCmdRemove()
		{
			base.OnCmdRemove();

			if (Holder == null)
			{
				Debug.LogWarning("ShrinkedEffect: Holder is null");
				return;
			}

			Holder.Entity.Stat.RemoveStatModifiersFromSource(this);
			Holder.Entity.ScaleController.UndoScaleSource(this);

			if (Holder.Entity is Player player) player.RpcUnLockWeapon(ID);
		}

		public override void OnRpcRemove()
		{
			base.OnRpcRemove();
			if (_player != null)
			{
				Define.CinemachineCamera?.OrthographicSizeValue.RemoveCalculator(_calculator,0.6f);
			}
		}

		#endregion
	}
}
