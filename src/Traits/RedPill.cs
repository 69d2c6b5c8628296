/*
 * While the player lies dead, places a pooled slow field on their tombstone. The field slows
 * monsters and bullets and follows the tombstone, or whoever carries it, every frame. Once the
 * player is alive again, the update loop is cancelled, the field goes back to the pool and the
 * trait deactivates. The tombstone-initialized subscription lives from apply to remove, and
 * removal also cancels the loop and releases any field still out.
 */
using System.Threading;
using Attacks;
using Cysharp.Threading.Tasks;
using Cysharp.Threading.Tasks.Linq;
using DG.Tweening;
using Helpers;
using Items;
using CyvaVan.Util;

namespace Traits
{
    public partial class RedPill : Trait
    {
        private readonly LazyResource<UnityEngine.GameObject> _slowField =
            new("Network/SlowField");

        /// <summary>
        /// Controls the per-frame follow loop; it is linked to destroyCancellationToken, so the
        /// loop also ends when this object is destroyed.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        private SlowField _slowFieldInstance;

        private float Radius => Data.Params[0];
        private float BulletSlowFactor => Data.Params[1];
        private float SlowFactor => Data.Params[2];

        protected override void OnRpcApply()
        {
            Player.OnTombstoneInitialized += OnTombstoneInitialized;
        }

        private void OnTombstoneInitialized(Tombstone tombstone)
        {
            SlowFieldAroundTombstoneAsync(tombstone).Forget();
        }

        private async UniTask SlowFieldAroundTombstoneAsync(Tombstone tombstone)
        {
            _slowFieldInstance = PoolManager.Get(_slowField.Value, tombstone.transform.position).GetComponent<SlowField>();
            this.TriggerActivateTrait(true);
            
            _slowFieldInstance.enabled = true;
            
            // Cancelling the previous source first keeps at most one follow loop running when
            // tombstones appear in a row.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            UpdateEventHelper.Create(OnUpdate, PlayerLoopTiming.Update, _cancellationTokenSource.Token);

            // Width and height are the diameter, with height scaled by ExplosionManager.YRatio;
            // Radius 3 gives a scale of (6, 6 × YRatio, 1).
            _slowFieldInstance.transform.localScale = new UnityEngine.Vector3(2 * Radius, 2 * Radius * ExplosionManager.YRatio, 1);
            _slowFieldInstance.slowFactor = BulletSlowFactor;
            // The slow and blend radii are each half of Radius, so Radius 3 gives 1.5 for each.
            _slowFieldInstance.slowRadius = Radius * 0.5f;
            _slowFieldInstance.blendRadius = Radius * 0.5f;
            // Monsters are slowed by the reciprocal of SlowFactor, so SlowFactor 2 passes 0.5 as
            // the slow value.
            _slowFieldInstance.GetComponent<SlownessField>().Initialize(EntityType.Monster, Player, 0.5f, 1f / SlowFactor, Radius, traitActivateTime: float.PositiveInfinity, canRegen: true);

            // The field stays up until the player exists and is no longer dead, which is when
            // cleanup below runs.
            await UniTask.WaitUntil(() => Player != null && !Player.IsDead);

            _cancellationTokenSource?.Cancel();
            _slowFieldInstance.enabled = false;
            PoolManager.Release(_slowFieldInstance.gameObject);
            _slowFieldInstance = null;
            this.TriggerDeactivateTrait();
        }

        private void OnUpdate()
        {
            if (_slowFieldInstance != null && Player != null && Player.Tombstone != null)
            {
                // A carried tombstone takes the field along with its holder; otherwise the field
                // sits on the tombstone itself.
                _slowFieldInstance.transform.position = Player.Tombstone.TombStoneItem.IsHeld
                    ? Player.Tombstone.TombStoneItem.Holder.transform.position
                    : Player.Tombstone.transform.position;
            }
        }

        protected override void OnRpcRemove()
        {
            Player.OnTombstoneInitialized -= OnTombstoneInitialized;
            
            _cancellationTokenSource?.Cancel();
            if (_slowFieldInstance != null)
            {
                // A field still out when the trait is removed goes back to the pool and the
                // reference is cleared.
                PoolManager.Release(_slowFieldInstance);
                _slowFieldInstance = null;
            }
        }
    }
}
