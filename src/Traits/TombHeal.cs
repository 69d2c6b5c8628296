/*
 * While the player is dead, keeps a pooled healing field around their tombstone and moves it each
 * frame to follow the tombstone or whoever carries it. A new tombstone replaces any existing
 * field. The field is released once the player is alive again or the trait is removed. Dark-type
 * traits skip all of this.
 */
using UnityEngine;
using System.Threading;
using CyvaVan.Util;
using Cysharp.Threading.Tasks;
using Helpers;
using CyvaVan.Data;

namespace Traits
{
    public class TombHeal : Trait
    {
        private System.Threading.CancellationTokenSource _cancellationTokenSource;

        private readonly LazyResource<GameObject> _healField = new("Network/HealField");

        private float Radius => Data.Params[0];
        private float HealFactor => Data.Params[1];

        private global::BioticField _healFieldInstance;

        protected override void OnRpcApply()
        {
            Player.OnTombstoneInitialized += OnTombstoneInitialized;
        }

        private void OnTombstoneInitialized(Tombstone tombstone)
        {
            switch (TraitType)
            {
                case Traits.TraitType.Dark:
                    return;
            }

            HealFieldAroundTombstoneAsync(tombstone).Forget();
        }

        private async UniTask HealFieldAroundTombstoneAsync(Tombstone tombstone)
        {
            // Any earlier field is released first, so each trait owns at most one field.
            if (_healFieldInstance != null)
            {
                PoolManager.Release(_healFieldInstance);
                _healFieldInstance = null;
            }

            _healFieldInstance = PoolManager.Get(_healField.Value, tombstone.transform.position)
                .GetComponent<global::BioticField>();

            this.TriggerActivateTrait(true);

            _healFieldInstance.enabled = true;
            _cancellationTokenSource?.Cancel();
            // Cancelling the old source stops an earlier follower, and linking to the destroy
            // token stops this one if the component is destroyed.
            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            UpdateEventHelper.Create(OnUpdate, cancellationToken: _cancellationTokenSource.Token);
            // The scale is the field's diameter, flattened vertically by the shared Y ratio; a
            // radius of 1.5 gives a width of 3.
            _healFieldInstance.transform.localScale =
                new Vector3(2 * Radius, 2 * Radius * ExplosionManager.YRatio, 1f);

            _healFieldInstance.Initialize(EntityType.Player, tombstone.Player, 2f, HealFactor, Radius);

            // Suspends until the player exists and is alive again, which ends the field's
            // lifetime.
            await UniTask.WaitUntil(() => Player != null && !Player.IsDead);

            // Removal may already have released the field during the wait, leaving nothing to
            // clean up.
            if (_healFieldInstance == null)
                return;

            _cancellationTokenSource?.Cancel();
            _healFieldInstance.enabled = false;
            PoolManager.Release(_healFieldInstance);
            _healFieldInstance = null;

            this.TriggerDeactivateTrait();
        }

        private void OnUpdate()
        {
            if (_healFieldInstance == null)
                return;
            if (Player.Tombstone == null)
                return;
            // A carried tombstone's field tracks the carrier rather than the tombstone's own
            // transform.
            _healFieldInstance.transform.position = Player.Tombstone.TombStoneItem.IsHeld
                ? Player.Tombstone.TombStoneItem.Holder.transform.position
                : Player.Tombstone.transform.position;
        }

        protected override void OnRpcRemove()
        {
            Player.OnTombstoneInitialized -= OnTombstoneInitialized;
            _cancellationTokenSource?.Cancel();

            if (_healFieldInstance != null)
            {
                PoolManager.Release(_healFieldInstance);
                _healFieldInstance = null;
            }
        }
    }
}
