/*
 * Animator state behaviour that calls OnWriggle on the PlayerAnimation above the animator each
 * time this state is entered. It finds that component on the first entry and keeps it for later
 * entries.
 */
using UnityEngine;

public class WriggleStateBehaviour : StateMachineBehaviour
{
    private PlayerAnimation _playerAnimation;

    private void Initialize(Animator animator)
    {
        _playerAnimation = animator.GetComponentInParent<PlayerAnimation>();
    }

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateEnter(animator, stateInfo, layerIndex);
        // The lookup runs only while the cached reference is null, so it is searched on the first
        // entry and again only if nothing was found.
        if(_playerAnimation == null)
        {
            Initialize(animator);
        }
        _playerAnimation.OnWriggle();
    }
}
