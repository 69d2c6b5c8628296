/*
 * When entering the idle state, the "Center" animator tells the parent PlayerAttack to return to
 * idle, after the base class has set the odd-attack flag from OddAttack.
 */
using UnityEngine;

public class IdleStateBehaviour : AttackCountBehaviour
{
    private PlayerAttack _playerAttack;

    private void Initialize(Component animator)
    {
        _playerAttack = animator.GetComponentInParent<PlayerAttack>();
    }

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateEnter(animator, stateInfo, layerIndex);
    
        if (IsHologram)
            return;

        if (_playerAttack == null)
            Initialize(animator);

        _playerAttack.ReturnToIdle();
    }
}
