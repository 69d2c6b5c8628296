/*
 * An item that is lit while it is held. Holding or releasing it broadcasts the state to all
 * clients, which swap the on and off visuals, play a sound and move the range visual. While the
 * item is lit, each physics step lowers the freezing stack of every player near it and pushes the
 * new value to clients.
 */
using LastingEffects;
using Mirror;
using UnityEngine;
using R3;
using R3.Triggers;
using System.Linq;

namespace Prototype.Boss.SnowmanBoss
{
	public class Lighter : ItemEventBehaviour
	{
		[SerializeField] private GameObject turnOnObject;
		[SerializeField] private GameObject turnOffObject;

		[SerializeField] private GameObject rangeObject;

		[SerializeField] private float meltStrength = 1.2f;

		private readonly ReactiveProperty<bool> _isLit = new ReactiveProperty<bool>(false);
		private Transform _originalRangeParent;
		protected override void Awake()
		{
			base.Awake();
			// Stored so the range visual can return to its own parent when the item goes out.
			_originalRangeParent = rangeObject.transform.parent;
		}

		protected override void OnHold(object sender, ItemEventArgs e)
		{
			base.OnHold(sender, e);
			RpcSetLit(true);
		}

		protected override void OnUnHold(object sender, ItemEventArgs e)
		{
			base.OnUnHold(sender, e);
			RpcSetLit(false);
		}

		private void FixedUpdate()
		{
			if (!_isLit.Value)
				return;

			foreach (var player in PlayerManager.Players.Select(x => x.Player))
			{
				// A squared distance under 4 means within 2 units in x and y. Converting to
				// Vector2 drops z.
				if (Vector2.SqrMagnitude(player.transform.position - transform.position) < 4f)
				{
					var freezingEffect = player.LastingEffectHolder.GetEffect<FreezingEffect>();
					if (freezingEffect != null)
					{
						// At a 0.02 s step this removes 0.024 per step. Nothing here stops the
						// stack from going below zero.
						freezingEffect.CurrentStack.Value -= Time.fixedDeltaTime * meltStrength;
						player.LastingEffectHolder.RpcSyncFreezingStack(freezingEffect.CurrentStack.Value);
					}
				}
			}
		}
		[ClientRpc]
		private void RpcSetLit(bool isLit)
		{
			_isLit.Value = isLit;
			turnOnObject.SetActive(isLit);
			turnOffObject.SetActive(!isLit);
			rangeObject.SetActive(isLit);
			SoundEnum soundEnum = isLit ? SoundEnum.Snowman_LighterOpen : SoundEnum.Snowman_LighterClose;
			MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
			{
				SoundEnum	= soundEnum,
				Position	= Item.ItemSprite.transform.position,
				Volume		= 1f,
				MinDistance	= 0.2f,
				MaxDistance	= 30f
			});

			// The range visual follows the holder's feet only when the holder is a Player.
			// Otherwise it stays where it is.
			if (Item.Holder != null)
			{
				if (Item.Holder.CurrentEntity is Player player)
				{
					rangeObject.transform.SetParent(isLit ? player.PlayerFootTransform : _originalRangeParent);
					rangeObject.transform.localPosition = Vector3.zero;
					rangeObject.transform.localRotation = Quaternion.identity;
				}
			}
		}
	}
}
