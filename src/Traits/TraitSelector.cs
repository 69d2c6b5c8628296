/*
 * When a pooled item starts on the host, this may give it a random trait, if four conditions hold:
 * the scene is GameMerge, the item has no trait yet, the selector is available, and a percentage
 * roll passes. Which trait data is picked depends on weights from a field table chosen by whether
 * the Underworld is active.
 */
using CyvaVan;
using CyvaVan.Data;
using Data.Traits;
using Data;
using Floor;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using ZLinq;

namespace Traits
{
	public class TraitSelector : ItemEventBehaviour, IPoolDespawn
	{
		private Trait _trait;
		private Trait _negativeTrait;

		public bool IsAvailable { get; set; } = true;

		public void OnDespawned()
		{
			// Clears the item's traits and makes the selector available again, so the next use
			// from the pool can roll again.
			Item.ClearTraits();
			IsAvailable = true;
		}

		public override void OnStartClient()
		{
			if (!NetworkServer.active)
				return;

			if (Item.IsHaveTrait)
				return;

			if (!IsAvailable)
				return;

			TryAddTraits();
		}

		private void TryAddTraits()
		{
			if (SceneManager.GetActiveScene().name != "GameMerge")
				return;

			// TraitChance works as a percentage. With 30, a roll of 0.25 gives 25, which is not
			// above 30, so a trait is added.
			if (Random.value * 100f > Item.TraitChance)
				return;

			AddTrait();
		}

		public void AddTrait()
		{
			var data = GetSpawnableTraitByRatio();
			_trait = TraitManager.CreateTrait(data);

			Item.AddTrait(_trait);
		}

		private static Data.Traits.Trait GetSpawnableTraitByRatio()
		{
			var traitDataList = Database.GetAll<Data.Traits.Trait>()
				.Where(x => x.IsEnabled)
				.ToArray();

			var id = NetworkSingleton<Underworld>.IsExist && NetworkSingleton<Underworld>.Instance.IsUnderworld.CurrentValue ? "-1" : "1";
			var ratioModifyTable = Database.Search<FieldTraitPercent>(id);

			// Example with weights A=10 and B=30: the total is 40. A draw of 25 is past A's 10 and
			// stops at B's 40. An empty list gives a total of 0 and no loop passes, so the
			// exception below is thrown.
			var totalModifiedWeight = traitDataList.Sum(item => ratioModifyTable.Percents[item.Id]);
			var randomWeight = Random.Range(0.0f, totalModifiedWeight);

			var cumulativeWeight = 0f;

			foreach (var trait in traitDataList)
			{
				cumulativeWeight += ratioModifyTable.Percents[trait.Id];

				if (randomWeight <= cumulativeWeight)
					return trait;
			}

			throw new System.Exception("No trait found");
		}
		
		//Get a Random Trait Data By Rank
		public static Data.Traits.Trait GetTraitData(Rank rank)
		{
			var trait = Database.GetAll<Data.Traits.Trait>()
				.Where(x => x.IsEnabled)
				.Where(x => x.Rank == rank)
				.RandomPick();

			if (trait == null)
				throw new System.Exception("No trait found");

			return trait;
		}
	}
}
