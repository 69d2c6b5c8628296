/*
 * Adds the Holding condition to the parent PlayerConditionController on state entry and removes it
 * on exit, only for the animator named "Center".
 */
using UnityEngine;

public class HoldStateBehaviour : StateMachineBehaviour
{
    private PlayerConditionController _conditionController;
    private bool _isHologram = true;
    private bool _isInitialized;

    private void Initialize(Animator animator)
    {
        _conditionController = animator.GetComponentInParent<PlayerConditionController>();
    }

    public override void OnStateEnter(
        Animator animator,
        AnimatorStateInfo stateInfo,
        int layerIndex)
    {
        base.OnStateEnter(animator, stateInfo, layerIndex);

        if (!_isInitialized)
        {
            _isInitialized = true;
            _isHologram = animator.gameObject.name != "Center";
        }

        if (_isHologram)
            return;


        // The controller is looked up on first entry and cached. Exit uses only that cache, so
        // entry must run before exit.
        if (_conditionController == null)
            Initialize(animator);

        _conditionController.AddStateCondition(PlayerState.Holding);
    }

    public override void OnStateExit(
        Animator animator,
        AnimatorStateInfo stateInfo,
        int layerIndex)
    {
        base.OnStateExit(animator, stateInfo, layerIndex);

        if (_isHologram)
            return;

        _conditionController.RemoveStateCondition(PlayerState.Holding);
    }
}
