/*
 * Passes kick animation entry and exit to the parent PlayerKick, but only when that kick's Player
 * is owned by this client. Unlike the other behaviours it makes no "Center" name check, and both
 * callbacks look the component up if it is not cached yet.
 */
using UnityEngine;

public class KickStateBehaviour : StateMachineBehaviour
{
    private PlayerKick _playerKick;

    private void Initialize(Component animator)
    {
        _playerKick = animator.GetComponentInParent<PlayerKick>();
    }

    public override void OnStateEnter(
        Animator animator,
        AnimatorStateInfo stateInfo,
        int layerIndex)
    {
        base.OnStateEnter(animator, stateInfo, layerIndex);

        if (_playerKick == null)
            Initialize(animator);

        if (!_playerKick.Player.isOwned)
            return;

        _playerKick.OnEnterKickAnimation();
    }

    public override void OnStateExit(
        Animator animator,
        AnimatorStateInfo stateInfo,
        int layerIndex)
    {
        base.OnStateExit(animator, stateInfo, layerIndex);

        if (_playerKick == null)
            Initialize(animator);

        if (!_playerKick.Player.isOwned)
            return;

        _playerKick.OnExitKickAnimation();
    }
}
