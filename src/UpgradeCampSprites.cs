/*
 * Shows and hides the doll chairs and structures of the upgrade camp, depending on whether any
 * non-king player has upgradable traits while collection is active. Awake builds one Element per
 * serialized ElementData and hides each at once. It then waits for the players (and, outside the
 * underworld, for the wave manager), binds chairs to players by id, and reruns OnNextAsync
 * whenever collection state or the available traits change. Each Element plays its sprites frame
 * by frame, forward to appear and backward to vanish, and cancels any sequence already running.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using R3;
using UnityEngine;
using ZLinq;

/// <summary>
/// 異次元キャンプの椅子とストラクチャーの処理を担当するクラス。
/// </summary>
[RequireComponent(typeof(UpgradeCamp))]
public class UpgradeCampSprites : MonoBehaviour
{
	/// <summary>
	/// Filled in Initialize; a chair whose id has no matching player never enters this map and is
	/// only hidden through DisableAllStructures.
	/// </summary>
	private readonly Dictionary<Player, Element> _dollChairsWithPlayer = new();
	private readonly List<Element> _dollChairs = new();
	private readonly List<Element> _structures = new();

	/// <summary>
	/// <see cref="ElementData"/> のリスト。
	/// </summary>
	[SerializeField]
	private ElementData[] spriteData = Array.Empty<ElementData>();

	/// <summary>
	/// <see cref="ElementData"/> のリスト。
	/// </summary>
	[SerializeField]
	private ElementData[] structureData = Array.Empty<ElementData>();

	private UpgradeCamp _upgradeCamp = null!;

	private async void Awake()
	{
		_upgradeCamp = GetComponent<UpgradeCamp>();
		foreach (ElementData elementData in spriteData)
		{
			var element = new Element(elementData);
			_dollChairs.Add(element);
			element.DisableImmediately();
		}

		foreach (ElementData elementData in structureData)
		{
			var element = new Element(elementData);
			_structures.Add(element);
			element.DisableImmediately();
		}

		// Waits for the local player, then all players, then until PlayerManager.Local is set, so
		// OnNextAsync and Initialize can read PlayerManager.Players.
		await PlayerManager.WaitForLocalPlayerAsync(CancellationToken.None);
		await PlayerManager.WaitForAllPlayersAsync(CancellationToken.None);
		await UniTask.WaitUntil(() => PlayerManager.Local != null);
		// Outside the underworld the WaveManager singleton must also exist before continuing.
		if (!NetworkSingleton<Floor.Underworld>.Instance.IsUnderworld.CurrentValue)
		{
			await UniTask.WaitUntil(() => NetworkSingleton<WaveManager>.IsExist);
		}

		Initialize();

		// Collection changes are mapped to Unit so they share the trait-update handler; Sequential
		// makes a new notification wait for the previous run to finish instead of overlapping it.
		_upgradeCamp.IsCollectActive
			.Select(_ => Unit.Default)
			.SubscribeAwait(this, OnNextAsync, AwaitOperation.Sequential, true, false)
			.AddTo(this);
		_upgradeCamp.UpgradeAvailableTraitsUpdated
			.SubscribeAwait(this, OnNextAsync, AwaitOperation.Sequential, true, false)
			.AddTo(this);

		// Evaluates once with the current values, without waiting for the first change.
		OnNextAsync(Unit.Default, this, destroyCancellationToken);
	}

	/// <summary>
	/// アップグレード可能な特性があるかを評価し、異次元キャンプを更新します。
	/// </summary>
	private static async ValueTask OnNextAsync(
		Unit x,
		UpgradeCampSprites state,
		CancellationToken token)
	{
		// True when at least one non-king player has a non-empty trait set; a player missing from
		// the dictionary counts as having none.
		var isAny = false;
		foreach (Player player in PlayerManager.Players.Select(o => o.Player))
		{
			if (!player.IsKing &&
			    state._upgradeCamp.UpgradeAvailableTraits.TryGetValue(player.TraitHolder, out HashSet<Traits.Trait>? hashSet) &&
			    1 <= hashSet.Count)
			{
				isAny = true;
			}
		}

		if (isAny && state._upgradeCamp.IsCollectActive.Value)
		{
			foreach (Element element in state._structures)
			{
				// The animation runs detached; EnableAsync returns at once for an element already
				// enabled.
				element.EnableAsync().Forget();
				if (element.IsEnabled) continue;
				await UniTask.Delay(TimeSpan.FromMilliseconds(200), true, cancellationToken: token);
			}
		}
		else
		{
			foreach (Element element in state._structures)
			{
				element.DisableAsync().Forget();
				if (!element.IsEnabled) continue;
				await UniTask.Delay(TimeSpan.FromMilliseconds(200), true, cancellationToken: token);
			}
		}

		// Each chair follows its own player: shown only when that player has at least one
		// upgradable trait and collection is active. Kings, players without a trait entry and
		// players without a chair are left unchanged.
		foreach (Player player in PlayerManager.Players.Select(s => s.Player))
		{
			if (!player.IsKing &&
			    state._upgradeCamp.UpgradeAvailableTraits.TryGetValue(player.TraitHolder, out HashSet<Traits.Trait>? hashSet))
			{
				bool hasUpgradableTrait = 0 < hashSet.Count;
				if (state._dollChairsWithPlayer.TryGetValue(player, out Element element))
				{
					if (hasUpgradableTrait && state._upgradeCamp.IsCollectActive.Value)
					{
						element.EnableAsync().Forget();
					}
					else
					{
						element.DisableAsync().Forget();
					}
				}
			}
		}
	}

	/// <summary>
	/// 収集が無効になったことを受けて、ストラクチャーと人形椅子をすべて消します。
	/// </summary>
	private void DisableAllStructures()
	{
		foreach (Element element in _structures)
		{
			element.DisableAsync().Forget();
		}

		foreach (Element element in _dollChairs)
		{
			element.DisableAsync().Forget();
		}
	}

	/// <summary>
	/// 人形椅子をプレイヤーに紐づけをして、異次元キャンプを更新します。
	/// </summary>
	private void Initialize()
	{
		// Element ids index PlayerManager.Players; with 3 players, chairs with ids 0 to 2 are
		// bound and a chair with id 3 is skipped.
		foreach (Element element in _dollChairs.Where(data => PlayerManager.Players.Count > data.Data.id))
		{
			_dollChairsWithPlayer[PlayerManager.Players[element.Data.id].Player] = element;
		}

		// When collection turns off, every structure and every chair is animated out, including
		// chairs bound to no player.
		_upgradeCamp.IsCollectActive.Subscribe(x =>
		{
			if (!x)
			{
				DisableAllStructures();
			}
		});

		OnNextAsync(Unit.Default, this, destroyCancellationToken);
	}

	/// <summary>
	/// 人形椅子やストラクチャーなどのレイヤーを調整します。
	/// </summary>
	public void SetSortingOrder(int order)
	{
		// sortingGroup is a component reference, so writing through the struct copy in Data still
		// changes the scene object.
		foreach (Element element in _dollChairs)
		{
			element.Data.sortingGroup.sortingOrder = order;
		}

		foreach (Element element in _structures)
		{
			element.Data.sortingGroup.sortingOrder = order;
		}
	}

	/// <summary>
	/// 人形椅子やストラクチャーなどのレイヤーグループを調整します。
	/// </summary>
	public void SetSortingLayer(int layer)
	{
		foreach (Element element in _dollChairs)
		{
			element.Data.sortingGroup.sortingLayerID = layer;
		}

		foreach (Element element in _structures)
		{
			element.Data.sortingGroup.sortingLayerID = layer;
		}
	}

	private void OnDestroy()
	{
		_dollChairsWithPlayer.Clear();
		_dollChairs.Clear();
		_structures.Clear();
	}

	/// <summary>
	/// Sets the layer of every descendant, but not of parentTransform itself.
	/// </summary>
	private static void SetLayerRecursivelyForChildren(Transform parentTransform, int layer)
	{
		foreach (Transform childTransform in parentTransform)
		{
			childTransform.gameObject.layer = layer;
			SetLayerRecursivelyForChildren(childTransform, layer);
		}
	}

	/// <summary>
	/// Only chairs are affected, and only the children below each chair's SortingGroup object.
	/// </summary>
	public void SetLayer(int layer)
	{
		var transforms = _dollChairs
			.Where(dollChair => dollChair != null && dollChair.Data.sortingGroup)
			.Select(dollChair => dollChair.Data.sortingGroup.gameObject.transform);

		foreach (Transform dollChair in transforms)
		{
			SetLayerRecursivelyForChildren(dollChair, layer);
		}
	}

	/// <summary>
	/// One chair or structure with its animation state. IsEnabled flips before the animation
	/// starts, so a repeated call in the same direction is ignored while a call in the opposite
	/// direction cancels the running one.
	/// </summary>
	private class Element
	{
		public Element(ElementData data)
		{
			Data = data;
			AnimationCancellationSource = new CancellationSource(Data.@return.GetCancellationTokenOnDestroy());
		}

		public ElementData Data { get; }
		private CancellationSource AnimationCancellationSource { get; set; }
		public bool IsEnabled { get; private set; }

		public async UniTask EnableAsync()
		{
			if (IsEnabled)
			{
				return;
			}

			IsEnabled = true;

			// Cancels whatever animation is running, possibly the reverse one, then makes a fresh
			// source tied to the destruction of @return.
			AnimationCancellationSource.Cancel();
			AnimationCancellationSource = new CancellationSource(Data.@return.GetCancellationTokenOnDestroy());
			CancellationToken token = AnimationCancellationSource.Token;

			// Hides @return, waits 50 ms, then shows the sprites one at a time, 100 ms each; with
			// 4 sprites the sequence takes 50 + 400 ms.
			Data.@return.gameObject.SetActive(false);
			await UniTask.Delay(TimeSpan.FromMilliseconds(50), true, cancellationToken: token);
			for (var i = 0; i < Data.sprites.Length; i++)
			{
				// Stops between frames once a newer animation has cancelled this one, leaving the
				// sprites to that animation.
				if (token.IsCancellationRequested)
				{
					return;
				}

				if (i != 0)
				{
					Data.sprites[i - 1].gameObject.SetActive(false);
				}

				Data.sprites[i].gameObject.SetActive(true);
				await UniTask.Delay(TimeSpan.FromMilliseconds(100), true, cancellationToken: token);
			}

			// Fades the _OverrideColor property of the last sprite's material from alpha 1 to 0
			// over 0.3 s, ignoring time scale.
			var from = new Color(3, 3, 3, 1);
			var to = new Color(3, 3, 3, 0);
			LMotion.Create(from, to, 0.3f)
				.WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
				.BindToMaterialColor(Data.sprites[^1].material, "_OverrideColor");

			if (Data.particleSystem != null)
			{
				Data.particleSystem.Play();
			}

			// Final state: only the last sprite is active and @return is hidden.
			EnableImmediately();
		}

		public async UniTask DisableAsync()
		{
			if (!IsEnabled)
			{
				return;
			}

			IsEnabled = false;

			AnimationCancellationSource.Cancel();
			AnimationCancellationSource = new CancellationSource(Data.@return.GetCancellationTokenOnDestroy());
			CancellationToken token = AnimationCancellationSource.Token;

			// Plays the sprites in reverse, from last to first, with no initial delay; like
			// EnableAsync it expects at least one sprite.
			for (int i = Data.sprites.Length - 1; i >= 0; i--)
			{
				if (token.IsCancellationRequested)
				{
					return;
				}

				if (i != Data.sprites.Length - 1)
				{
					Data.sprites[i + 1].gameObject.SetActive(false);
				}

				Data.sprites[i].gameObject.SetActive(true);
				await UniTask.Delay(TimeSpan.FromMilliseconds(100), true, cancellationToken: token);
			}

			// Swaps the first frame for the @return sprite before resetting everything.
			Data.sprites[0].gameObject.SetActive(false);
			Data.@return.gameObject.SetActive(true);
			DisableImmediately();
		}

		private void EnableImmediately()
		{
			Data.sprites.ForEach(x => x.gameObject.SetActive(false));
			Data.@return.gameObject.SetActive(false);
			Data.sprites[^1].gameObject.SetActive(true);
		}

		public void DisableImmediately()
		{
			Data.sprites.ForEach(x => x.gameObject.SetActive(false));
			Data.@return.gameObject.SetActive(true);
		}
	}

	/// <summary>
	/// 人形椅子とストラクチャーを保持します。
	/// </summary>
	[Serializable]
	public struct ElementData
	{
		/// <summary>
		/// <see cref="PlayerObjectController"/> のインデックスと対応します。
		/// </summary>
		public int id;

		/// <summary>
		/// 椅子やストラクチャーに適応する <see cref="UnityEngine.Rendering.SortingGroup"/>。
		/// レイヤーの調整をする時に利用されます。
		/// </summary>
		public UnityEngine.Rendering.SortingGroup sortingGroup;

		/// <summary>
		/// 有効化された時に再生される <see cref="ParticleSystem"/>。
		/// </summary>
		public ParticleSystem particleSystem;

		/// <summary>
		/// 有効化・無効化のアニメーションで順に表示される <see cref="SpriteRenderer"/> の配列。
		/// </summary>
		public SpriteRenderer[] sprites;

		/// <summary>
		/// 無効な時に表示される <see cref="SpriteRenderer"/>。
		/// </summary>
		public SpriteRenderer @return;
	}
}
