/*
 * Animator state hook. On each entry into this state, it finds the PlayerAnimation in the
 * animator's parents on first use, caches it, and passes it the entered state's info.
 */
using UnityEngine;

public class PlayerBodyIdle : StateMachineBehaviour
{
    public bool IsInitialized;
    public PlayerAnimation PlayerAnimation;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateEnter(animator, stateInfo, layerIndex);

        if (!IsInitialized)
        {
            IsInitialized = true;
        }

        if (PlayerAnimation == null)
        {
            PlayerAnimation = animator.GetComponentInParent<PlayerAnimation>();
        }
        
        PlayerAnimation.SetBodyIdleStateInfo(stateInfo);
    }
}
