/*
 * Drives the attack lifecycle from the animator state. Entry scales playback and notifies
 * PlayerAttack. Update reports the clip end and, more than 0.3 seconds later, the wait end. Exit
 * ends the attack and resets the per-state flags. Only the owning client's instance tracks timing,
 * but non-owners still set the playback multiplier on entry and make the end calls on exit.
 */
using UnityEngine;

// 해당 state 부착시 StateMachineBehaviour는 State에 종속되며, Enter Exit Update에 반응합니다.
public class AttackStateBehaviour : AttackCountBehaviour
{
    private PlayerAttack _playerAttack;

    // 애니메이션 상태 추적 변수
    private bool _isAttackEnd;
    private bool _isAttackWaitEnd;
    private float _normalizeOverOneTime = -1;
    private float _stateLength;

    public override void OnStateEnter(
        Animator animator,
        AnimatorStateInfo stateInfo,
        int layerIndex)
    {
        base.OnStateEnter(animator, stateInfo, layerIndex);

        if (IsHologram)
            return;

        // Both references are fetched again if either is missing, because the base class may
        // already have cached PlayerAnimation on its own.
        if (_playerAttack == null || PlayerAnimation == null)
        {
            PlayerAnimation = animator.GetComponentInParent<PlayerAnimation>();
            _playerAttack = animator.GetComponentInParent<PlayerAttack>();
        }

        // Traced through: a length of 1.2 with a speedMultiplier of 0.5 gives 0.6.
        float animationActualTime = stateInfo.length * stateInfo.speedMultiplier;
        PlayerAnimation.SetAnimationMultiplier(animationActualTime);

        if (!PlayerAnimation.isOwned)
            return;

        _stateLength = animationActualTime;

        PlayerAnimation.ResetStopReload();
        _playerAttack.OnEnterAttackAnimation();
    }

    public override void OnStateUpdate(
        Animator animator,
        AnimatorStateInfo stateInfo,
        int layerIndex)
    {
        base.OnStateUpdate(animator, stateInfo, layerIndex);

        if (IsHologram)
            return;

        if (!PlayerAnimation.isOwned)
            return;

        if (_isAttackWaitEnd)
            return;

        // Reapplies this state's length whenever PlayerAnimation holds a different one; zero means
        // entry has not stored a length yet.
        if (_stateLength != 0 && _stateLength != PlayerAnimation.AnimationLength)
            PlayerAnimation.SetAnimationMultiplier(_stateLength);


        if (stateInfo.normalizedTime >= 1.0f)
        {
            // 공격 완료 처리
            if (!_isAttackEnd)
            {
                _isAttackEnd = true;
                _playerAttack.OnAttackAnimationEnd();
            }

            // 일정 시간 후 다음 공격 가능 상태로 전환
            if (_normalizeOverOneTime < 0.0f)
            {
                _normalizeOverOneTime = Time.time;
            }
        } else
            return;

        // Wait end needs more than 0.3 seconds since the first frame at normalizedTime 1, and
        // PlayerAttack no longer attacking; setting _isAttackWaitEnd then stops all further update
        // work for this state.
        if (Time.time - _normalizeOverOneTime > 0.3f && !_playerAttack.IsAttack)
        {
            _isAttackWaitEnd = true;
            _playerAttack.OnAttackAnimationWaitEnd();
        }
    }

    public override void OnStateExit(
        Animator animator,
        AnimatorStateInfo stateInfo,
        int layerIndex)
    {
        base.OnStateExit(animator, stateInfo, layerIndex);

        if (IsHologram)
            return;

        _playerAttack.OnAttackEnd();
        _playerAttack.OnExitAttackAnimation();

        if (!PlayerAnimation.isOwned)
            return;

        // Cleared so that the next entry into this state tracks timing from scratch.
        _isAttackEnd = false;
        _isAttackWaitEnd = false;
        _normalizeOverOneTime = -1.0f;
        _stateLength = 0;
    }
}
