/*
 * Makes the AI eat the item it holds. OnEnter records that item, stops movement by targeting the
 * current position, and sets a random 0.5–1.5 s delay. After the delay, OnUpdate presses the eat
 * key every frame until the held item changes or the condition controller reports eating is not
 * allowed.
 */
using BrawlBrio.Economy;
using BrawlBrio.Weapon;
using JetBrains.Annotations;
using UnityEngine;

namespace AI.PlayerControllerState
{
    /// <summary>
    /// Executes an eat item attempt
    /// </summary>
    public class EatAction : IAIState, IEnter
    {
        private IAIPlayerController _controller = null!;
        private Item? _targetItem;
        private PlayerConditionController? _conditionController;
        
        /// <summary>
        /// Absolute Time.time deadline, not a countdown.
        /// </summary>
        private float _waitUntil;

        public bool IsFinished { get; private set; }

        [UsedImplicitly]
        public EatAction()
        {
        }
        
        public void SetAIController(IAIPlayerController controller) => _controller = controller;

        public void OnEnter()
        {
            _targetItem = _controller.PlayerController.Player.ItemHolder.HoldingItem;
            
            if (_targetItem == null)
            {
                IsFinished = true;
                return;
            }

            // The component lookup is cached on the instance and done only on the first entry that
            // reaches this point.
            if (_conditionController == null)
            {
                _conditionController =
                    _controller.PlayerController.Player.GetComponent<PlayerConditionController>();
            }
            
            _waitUntil = Time.time + UnityEngine.Random.Range(0.5f, 1.5f);
            IsFinished = false;
            _controller.DestinationTracker.SetDestination(_controller.PlayerController.Player.transform.position);
        }

        public void OnUpdate()
        {
            // Finishing depends on the held item changing or CanEat turning false. After the delay
            // the eat key is pressed every frame rather than once.
            if (_controller.PlayerController.Player.ItemHolder.HoldingItem != _targetItem ||!_conditionController!.CanEat)
            {
                IsFinished = true;
                return;
            }
            
            if (Time.time < _waitUntil) return;
            _controller.PlayerController.PlayerEat.OnEatKeyDown();
        }

        public void OnDrawGizmos() {}
    }
}
