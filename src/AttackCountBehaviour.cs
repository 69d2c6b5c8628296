/*
 * On state entry, writes the inverse of OddAttack to the parent PlayerAnimation's
 * isWillBeOddAttack; subclasses reuse the IsHologram and PlayerAnimation fields this fills.
 */
using UnityEngine;

public class AttackCountBehaviour : StateMachineBehaviour
{
    [SerializeField] public bool OddAttack;
    protected PlayerAnimation PlayerAnimation;

    protected bool IsHologram = true;
    protected bool IsInitialized;

    public override void OnStateEnter(
        Animator animator,
        AnimatorStateInfo stateInfo,
        int layerIndex)
    {
        base.OnStateEnter(animator, stateInfo, layerIndex);

        if (!IsInitialized)
        {
            IsInitialized = true;
            // This is checked once per instance: an animator whose GameObject is not named
            // "Center" is treated as a hologram and does nothing from then on.
            IsHologram = animator.gameObject.name != "Center";
        }

        if (IsHologram)
            return;


        if (PlayerAnimation == null)
            PlayerAnimation = animator.GetComponentInParent<PlayerAnimation>();

        PlayerAnimation.isWillBeOddAttack = !OddAttack;
    }
}
