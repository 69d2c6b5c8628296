/*
 * Picks up one item. OnEnter sends the AI toward it and sets a random 0.5–1.5 s delay. The first
 * OnUpdate after the delay either picks the item up or gives up, finishing either way. It finishes
 * earlier if the item is gone or inactive, the player has the Production state, or the item id is
 * "Item_PiggyBank".
 */
using Game;
using BrawlBrio.Economy;
using UnityEngine;

namespace AI.PlayerControllerState
{
    /// <summary>
    /// Executes a pickup item attempt
    /// </summary>
    public class PickupItemAction : IAIState, IEnter
    {
        /// <summary>
        /// Public so other code can share the same reach limit. Here it is the only distance check,
        /// made once after the delay.
        /// </summary>
        public const float PickupMaxDistance = 1.8f;
        
        private IAIPlayerController _controller = null!;
        private Item? _targetItem;
        private float _waitUntil;
        
        public bool IsFinished { get; private set; }

        public void Initialize(Item? targetItem) => _targetItem = targetItem;
        public void SetAIController(IAIPlayerController controller) => _controller = controller;

        public void OnEnter()
        {
            IsFinished = false;
            _waitUntil = Time.time + UnityEngine.Random.Range(0.5f, 1.5f);
            // Initialize must have supplied a non-null item, or this line throws.
            _controller.DestinationTracker.SetDestination(_targetItem!.transform.position);
        }

        public void OnUpdate()
        {
            // Check if target is still valid
            if (_targetItem == null || !_targetItem.gameObject.activeInHierarchy)
            {
                IsFinished = true;
                return;
            }
            
            if (_controller.PlayerController.Player.State.HasState(PlayerState.Production))
            {
                IsFinished = true;
                return;
            }

            if (_targetItem.Data.Id == "Item_PiggyBank")
            {
                IsFinished = true;
                return;
            }
            
            // The player keeps walking toward the destination set in OnEnter while waiting, since
            // OnUpdate never re-sends it.
            if (Time.time < _waitUntil) return;
            
            // Check Distance
            Vector2 playerPos = _controller.PlayerController.Player.transform.position;
            Vector2 itemPos = _targetItem.transform.position;
            
            if (Vector2.Distance(playerPos, itemPos) > PickupMaxDistance)
            {
                IsFinished = true; // Reached destination but item is too far (or pathing failed to get closer)
                return;
            }
            
            // Use Pickup on item
            if (_controller is AIPlayerController aiController)
            {
                aiController.OnBeforePickup(_targetItem);
            }
            _controller.PlayerController.PlayerItemHolderController.PickupItem(_targetItem);
            
            // Finishes after a single pickup call whatever its result.
            IsFinished = true;
        }

        public void OnDrawGizmos() {}
    }
}
