/*
 * Creates traits on the server from data records and copies each change to a trait holder onto all
 * clients through RPCs. CreateTrait takes a pooled TraitInitializer, builds the trait under the
 * next index and tells clients to build the same one. It then tracks the trait until the
 * initializer reports its release. The add, insert, remove and update RPCs check their Unity
 * objects and apply the change locally. On the server, a TraitException's message is shown as NPC
 * text at the holder. TraitTypes maps data names to component types by reflection and is filled at
 * load.
 */
using Cysharp.Threading.Tasks;
using CyvaVan;
using CyvaVan.Data;
using CyvaVan.Single;
using ZLinq;
using Data.Traits;
using JetBrains.Annotations;
using Mirror;
using R3;
using System;
using System.Collections.Generic;
using Data;
using System.IO;
using CyvaVan.Util.Preset;
using Floor;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.SceneManagement;

namespace Traits
{
	[SingletonLifeTime(LifeTime.Scene)]
	public class TraitManager : NetworkSingleton<TraitManager>
	{
		[SerializeField]
		private TraitInitializer traitPrefab;

		private readonly HashSet<Trait> _traits = new();
		/// <summary>
		/// Keyed by the data record's Name. Initialize fills it; CreateTrait and
		/// TraitInitializer.InitializeTrait read it to choose the component type to add.
		/// </summary>
		public static readonly Dictionary<string, System.Type> TraitTypes = new();

		/// <summary>
		/// Starts at 1 because a TraitInitializer index of 0 means uninitialized.
		/// </summary>
		private uint _traitIndex = 1;

		protected override void Awake()
		{
			base.Awake();
			PlayerManager.OnServerPlayerRemoving += OnServerPlayerRemoving;
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			PlayerManager.OnServerPlayerRemoving -= OnServerPlayerRemoving;
		}

		private void OnServerPlayerRemoving(PlayerObjectController player)
		{
			if (!NetworkServer.active) return;

			// The (bool) cast is Unity's object check, so traits whose player is unset or
			// destroyed are skipped. Each trait left that belongs to the leaving player is removed
			// from that player's holder on all clients.
			foreach (var trait in _traits.Where(trait => (bool)trait.Player && trait.Player == player.Player))
				RpcRemoveTrait(player.Player.TraitHolder, trait, trait.TraitType);
		}

		[Server]
		public static Trait CreateTrait([CanBeNull] Data.Traits.Trait data)
		{
			if (data == null)
			{
				Debug.LogError("Trait Data is Null...");
				return null;
			}

			if (!TraitTypes.TryGetValue(data.Name, out var traitType) || traitType == null)
			{
				Debug.LogError($"Trait {data.Id} is Not Implemented...");
				return null;
			}

			var init = NetworkPoolManager.Get(Instance.traitPrefab);
			init.name = data.Id;

			var trait = init.InitializeTrait(data, Instance._traitIndex);

			// The same index goes to clients and is only then incremented, so server and clients
			// agree on it. On a host the RPC also reaches the local client, where the nonzero
			// index stops a second component from being added.
			Instance.RpcInitializeTrait(init, data.Id, Instance._traitIndex++);
			Instance._traits.Add(trait);

			// Drops the trait from tracking once its initializer goes back to the pool, so player
			// removal no longer touches it.
			init.OnReleasedOnce += () =>
			{
				Instance._traits.Remove(trait);
			};

			return trait;
		}

		//Initialize the TraitInitializer by dataId and index
		[ClientRpc]
		private void RpcInitializeTrait(TraitInitializer traitInitializer, string dataId, uint index)
		{
			traitInitializer.InitializeTrait(Database.Search<Data.Traits.Trait>(dataId), index);
		}

		[ClientRpc]
		public void RpcAddTrait(TraitHolder holder, Trait trait, TraitType type)
		{
			if (ValidateArgs(holder, trait)) return;

			AddTraitTo(holder, type, trait);
		}

		/// <summary>
		/// Returns true when the call should be abandoned. Unity's bool conversion counts destroyed
		/// objects as missing, not only null references.
		/// </summary>
		private static bool ValidateArgs(TraitHolder holder, Trait trait)
		{
			//TraitHolder or Trait is Null or does not exist in the scene
			if (!holder || !trait)
				return true;

			return false;
		}

		//Add a Trait to a TraitHolder
		private void AddTraitTo(TraitHolder holder, TraitType type, Trait trait)
		{
			if (ValidateArgs(holder, trait))
				return;

			try
			{
				trait.TraitType = type;
				holder.AddTraitLocal(trait);
			}
			catch (TraitException e)
			{
				// Only the server creates the message text, so it is made once rather than by each
				// client.
				if (NetworkServer.active)
				{
					NPCTextManager.Instance.CreateNPCText(holder.transform.position, new LanguageNetworkString(e.Message), 1f, NPCTextType.Normal);
				}
			}
			catch (OperationCanceledException) { }
		}

		[ClientRpc]
		public void RpcInsertTraitAt(TraitHolder holder, Trait trait, TraitType type, int index)
		{
			if (ValidateArgs(holder, trait)) return;

			try
			{
				trait.TraitType = type;
				holder.AddTraitLocalAt(index, trait);
			}
			catch (TraitException e)
			{
				if (NetworkServer.active)
				{
					NPCTextManager.Instance.CreateNPCText(holder.transform.position, new LanguageNetworkString(e.Message), 1f, NPCTextType.Normal);
				}
			}
			catch (OperationCanceledException) { }
		}

		[ClientRpc]
		public void RpcRemoveTrait(TraitHolder holder, Trait trait, TraitType type)
		{
			if (ValidateArgs(holder, trait)) return;

			try
			{
				if (holder == null)
				{
					trait.Remove();
					trait.SetOwner(null);

					return;
				}

				// The owner is cleared only when the holder reports that it actually removed the
				// trait.
				if (holder.RemoveTraitLocal(trait, trait.TraitType))
					trait.SetOwner(null);
			}
			catch (TraitException e)
			{
				if (NetworkServer.active)
				{
					NPCTextManager.Instance.CreateNPCText(holder.transform.position, new LanguageNetworkString(e.Message), 1f, NPCTextType.Normal);
				}
			}
		}

		[ClientRpc]
		public async void RpcUpdateTrait2(TraitHolder holder, TraitInitializer traitInitializer, TraitType traitType)
		{
			// This RPC can arrive before the trait component exists on this client, so it waits
			// until the initializer exposes it.
			await UniTask.WaitUntil(traitInitializer, state => state.Trait != null);
			var trait = traitInitializer.Trait;

			if (ValidateArgs(holder, trait)) return;

			var currentType = trait.TraitType;
			try
			{
				holder.UpdateTraitLocal(trait, traitType);
			}
			catch (TraitException e)
			{
				// On failure the earlier type is restored before the holder is told to remove the
				// trait.
				trait.TraitType = currentType;
				holder.TriggerRemoveTrait(trait);

				if (NetworkServer.active)
				{
					NPCTextManager.Instance.CreateNPCText(holder.transform.position, new LanguageNetworkString(e.Message), 1f, NPCTextType.Normal);
				}
			}
		}

		[RuntimeInitializeOnLoadMethod]
		private static void Initialize()
		{
			var traitDataList = Database.GetAll<Data.Traits.Trait>();

			TraitTypes.Clear();

			foreach (var traitData in traitDataList)
			{
				//There is a possibility that the name does not exist in the Database
				//Handle Explicitly
				try
				{
					if (string.IsNullOrWhiteSpace(traitData.Name))
						throw new InvalidDataException("Trait name is null or whitespace");

					// Without an assembly name, Type.GetType searches only the calling assembly
					// and the core library. Names that don't resolve are skipped, and CreateTrait
					// later reports them as not implemented.
					var traitType = System.Type.GetType($"Traits.{traitData.Name}");
					
					if (traitType == null)
						continue;

					TraitTypes.Add(traitData.Name, traitType);
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					Debug.LogError($"Error While Loading {traitData.Name}... {e.Message}");
				}
			}
		}
	}
}
