/*
 * Adds the Dance condition to the parent PlayerConditionController while its animator state is
 * active and removes it on exit. Unlike the other behaviours it makes no "Center" name check, so
 * every animator that uses this state reports the condition.
 */
using UnityEngine;

public class DanceStateMachine : StateMachineBehaviour
{
    private PlayerConditionController _playerConditionController;
    private bool _isInitialized;
    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo,
        int layerIndex)
    {
        if (!_isInitialized)
        {
            _isInitialized = true;
        }
        if (_playerConditionController == null)
        {
            _playerConditionController = animator.GetComponentInParent<PlayerConditionController>();
        }

        _playerConditionController.AddStateCondition(PlayerState.Dance);
    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo,
        int layerIndex)
    {
        _playerConditionController.RemoveStateCondition(PlayerState.Dance);
    }
}
