/*
 * Marks the player as throwing while the animator is in this state. Entering adds
 * PlayerState.Throw to the PlayerConditionController found above the animator, and leaving removes
 * it.
 */
using UnityEngine;

public class ThrowStateMachine : StateMachineBehaviour
{
    private PlayerConditionController _playerConditionController;

    private void Initialize(Component animator)
    {
        _playerConditionController = animator.GetComponentInParent<PlayerConditionController>();
    }

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateEnter(animator, stateInfo, layerIndex);

        // The controller is looked up on first entry and reused after that; OnStateExit uses it
        // without a check.
        if (_playerConditionController == null)
        {
            Initialize(animator);
        }

        _playerConditionController.AddStateCondition(PlayerState.Throw);
    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateExit(animator, stateInfo, layerIndex);

        _playerConditionController.RemoveStateCondition(PlayerState.Throw);
    }
}
