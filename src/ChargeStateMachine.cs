/*
 * Marks the player as charging for as long as the animator state runs. Entry adds the Charge
 * condition and starts the throw charge, and exit removes the condition and stops the charge. Only
 * the animator named "Center" acts, and both calls are skipped when no PlayerConditionController
 * is found in the parents.
 */
using UnityEngine;

public class ChargeStateMachine : StateMachineBehaviour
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

        if (_conditionController == null)
            Initialize(animator);

        // The parent lookup can fail, so entry bails out here; exit's matching null check keeps
        // the add and remove calls paired.
        if (_conditionController == null)
            return;

        _conditionController.AddStateCondition(PlayerState.Charge);
        _conditionController.Player.PlayerThrow.StartAnimationCharge();
    }

    public override void OnStateExit(
        Animator animator,
        AnimatorStateInfo stateInfo,
        int layerIndex)
    {
        base.OnStateExit(animator, stateInfo, layerIndex);

        if (_isHologram || _conditionController == null)
            return;

        _conditionController.RemoveStateCondition(PlayerState.Charge);
        _conditionController.Player.PlayerThrow.StopAnimationCharge();
    }
}
