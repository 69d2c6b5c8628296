/*
 * Shows the eat hand through the parent PlayerEat while the animator state runs, and hides it on
 * exit. Only the "Center" animator acts. On first use the behaviour adds itself to PlayerEat's
 * EatHandStateBehaviors list, and ResetAnimation hides the hand when called.
 */
using UnityEngine;

public class EatHandStateBehavior : StateMachineBehaviour
{
    private PlayerEat _playerEat;
    private bool _isHologram = true;
    private bool _isInitialized;

    private void Initialize(Animator animator)
    {
        _playerEat = animator.GetComponentInParent<PlayerEat>();
        _playerEat.EatHandStateBehaviors.Add(this);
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

        if (_playerEat == null)
            Initialize(animator);

        if (_playerEat == null)
            return;

        _playerEat.ActiveEatHand(true);
    }

    public override void OnStateUpdate(
        Animator animator,
        AnimatorStateInfo stateInfo,
        int layerIndex)
    {
        base.OnStateUpdate(animator, stateInfo, layerIndex);

        // Like enter, this skips hologram instances, so only the center animator can enable
        // the hand.
        if (_isHologram)
            return;

        if (_playerEat == null)
            Initialize(animator);

        if (_playerEat == null)
            return;


        // Update turns the hand back on whenever PlayerEat reports it inactive, so hiding it
        // during the state lasts only until the next frame.
        if (!_playerEat.IsActive)
        {
            _playerEat.ActiveEatHand(true);
            return;
        }
    }

    public void ResetAnimation()
    {
        // This is reached through the list that Initialize fills, so _playerEat is already set
        // here.
        _playerEat.ActiveEatHand(false);
    }

    public override void OnStateExit(
        Animator animator,
        AnimatorStateInfo stateInfo,
        int layerIndex)
    {
        base.OnStateExit(animator, stateInfo, layerIndex);

        if (_isHologram)
            return;
        
        _playerEat.ActiveEatHand(false);
    }
}
