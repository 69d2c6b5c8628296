/*
 * Counts bites as the looping eat clip repeats and publishes progress to the animator.
 * BiteProgress runs from 0 to 1 across EatCount loops, and IsEatEnd turns true once that many
 * bites finish. Entry and exit both reset the counters and parameters.
 */
using UnityEngine;

public class EatBiteStateBehaviour : StateMachineBehaviour
{
    private static readonly int BiteProgressHash = Animator.StringToHash("BiteProgress");
    private static readonly int IsEatEndHash = Animator.StringToHash("IsEatEnd");
    private static readonly int EatCountHash = Animator.StringToHash("EatCount");
    private int _currentAnimationCount;
    private int _biteCount;
    private bool _isEating;

    private int MaxBiteCount;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateEnter(animator, stateInfo, layerIndex);
        animator.SetFloat(BiteProgressHash, 0);
        animator.SetBool(IsEatEndHash, false);
        
        _biteCount = 0;
        _currentAnimationCount = 0;
        _isEating = true;
        
        // A zero or negative EatCount ends eating at once, with progress set to 1.
        MaxBiteCount = Mathf.Max(0, animator.GetInteger(EatCountHash));
        if (MaxBiteCount <= 0)
        {
            _isEating = false;
            animator.SetFloat(BiteProgressHash, 1);
            animator.SetBool(IsEatEndHash, true);
        }
    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateExit(animator, stateInfo, layerIndex);
        animator.SetFloat(BiteProgressHash, 0);
        animator.SetBool(IsEatEndHash, false);
        
        _biteCount = 0;
        _currentAnimationCount = 0;
        _isEating = false;
    }
    
    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateUpdate(animator, stateInfo, layerIndex);

        if (!_isEating)
            return;
        
        // Each loop is counted in two halves: the first half opens a new animation count and the
        // second half closes it as a bite, so counts and bites advance in turn.
        if (stateInfo.normalizedTime % 1 < 0.5f)
        {
            if (_biteCount == _currentAnimationCount)
                _currentAnimationCount += 1;
        }
        else
        {
            if (_biteCount < _currentAnimationCount)
            {
                _biteCount += 1;
                if (_biteCount >= MaxBiteCount)
                {
                    _isEating = false;
                    animator.SetBool(IsEatEndHash, true);
                }
            }
        }
        
        // Once all bites are done, progress is pinned to 1 instead of following the clip.
        if (_biteCount >= MaxBiteCount)
        {
            animator.SetFloat(BiteProgressHash, 1);
            return;
        }
        
        var normalized = stateInfo.normalizedTime % 1;
        // Progress is the position across all loops: with EatCount 3, halfway through the second
        // loop gives (2 - 1 + 0.5) / 3 = 0.5.
        normalized = (_currentAnimationCount - 1 + normalized) / MaxBiteCount;
        animator.SetFloat(BiteProgressHash, Mathf.Clamp01(normalized));
    }
}
