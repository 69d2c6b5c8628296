/*
 * Holds one Trait component that is added at runtime to a pooled network object, and decides when
 * that object goes back to the pool. The server builds the trait through InitializeTrait, and each
 * remote client that becomes ready later is sent the data id and index so it builds the same
 * component. Users register with AddUsedFor and unregister with RemoveUsedFor. When the set is
 * empty on the server, a five-second delay runs, then OnReleasedOnce fires and the object is
 * released. OnDespawned clears all of this so the object can be initialized again.
 */
using Cysharp.Threading.Tasks;
using Data.Traits;
using CyvaVan;
using CyvaVan.Data;
using Mirror;
using UnityEngine;

namespace Traits
{
	public class TraitInitializer : NetworkBehaviour, IPoolSpawn, IPoolDespawn
	{
		private Data.Traits.Trait _data;
		/// <summary>
		/// Zero means not initialized. TraitManager hands out indices from 1, so InitializeTrait
		/// treats any nonzero value as already done.
		/// </summary>
		private uint _index;

		public System.Action OnReleasedOnce;
		private CancellationSource _cancellation;
		private readonly System.Collections.Generic.HashSet<object> _usedFor = new();
		public Trait Trait { get; private set; }

		private void Awake()
		{
			_cancellation = new CancellationSource(destroyCancellationToken);
		}

		public void AddUsedFor(object usedFor)
		{
			_usedFor.Add(usedFor);
			// Cancelling the shared source ends a pending ReleaseAsync delay, so an object that is
			// used again within the five seconds is not released.
			_cancellation.Cancel();
		}

		public void RemoveUsedFor(object usedFor)
		{
			if (!_usedFor.Contains(usedFor))
				return;

			_usedFor.Remove(usedFor);

			if (!NetworkServer.active)
				return;

			ReleaseAsync().Forget();
		}

		private async UniTask ReleaseAsync()
		{
			_cancellation.Cancel();
			await UniTask.Delay(System.TimeSpan.FromSeconds(5), cancellationToken: _cancellation.Token);

			if (_usedFor.Count != 0)
				return;

			OnReleasedOnce?.Invoke();
			NetworkPoolManager.Release(this);
		}

		public override void OnStartClient()
		{
			base.OnStartClient();
			if (NetworkServer.active)
				CustomNetworkManager.OnServerClientReadyEvent += OnServerClientReadyEvent;
		}

		public override void OnStopClient()
		{
			if (NetworkServer.active)
				CustomNetworkManager.OnServerClientReadyEvent -= OnServerClientReadyEvent;
		}

		private async void OnServerClientReadyEvent(NetworkConnectionToClient connection)
		{
			try
			{
				// The host's own client already built the trait locally, so TargetInitialize goes
				// only to remote connections.
				if (connection.connectionId == NetworkServer.localConnection.connectionId)
					return;

				//Prevent Idle Traits from Being Initialized When Not Having this
				if (_data == null)
					return;

				await UniTask.Delay(100, cancellationToken: _cancellation.Token);
				TargetInitialize(connection, _data.Id, _index);
			}
			catch (System.OperationCanceledException) { }
		}

		[TargetRpc]
		private void TargetInitialize(NetworkConnectionToClient target, string dataId, uint index)
		{
			InitializeTrait(Database.Search<Data.Traits.Trait>(dataId), index);
		}

		public Trait InitializeTrait(Data.Traits.Trait data, uint index)
		{
			//Block duplicate initialization
			if (_index != 0) return Trait;

			_data = data;
			_index = index;

			var trait = gameObject.AddComponent(TraitManager.TraitTypes[data.Name]) as Trait;
			trait.SetParameters(this, data);

			gameObject.name = $"{data.Id} #{index}";

			// Refreshes the identity's list of NetworkBehaviours so the component just added takes
			// part in networking. OnDespawned runs this again after destroying the component.
			netIdentity.InitializeNetworkBehaviours();
			Trait = trait;

			return trait;
		}

		public void OnSpawned()
		{
			gameObject.name = "TraitInitializer";
		}

		public void OnDespawned()
		{
			_cancellation.Cancel();
			_usedFor.Clear();

			GameObject.DestroyImmediate(Trait);
			Trait = null;
			_data = null;
			_index = 0;
			OnReleasedOnce = null;
			netIdentity.InitializeNetworkBehaviours();
			gameObject.name = "TraitInitializer";
		}
	}
}
