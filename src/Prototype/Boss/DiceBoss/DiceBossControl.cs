/*
 * Drives the dice boss's animator-linked state. The groggy flag stores its value and also writes
 * it to an animator bool. MakeItBox fires the box trigger and waits until layer 0 enters a state
 * tagged as box. Only after that does it move the boss to the world origin and stop its movement.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Prototype.Boss.DiceBoss
{
    public class DiceBossControl
    {
        private readonly CustomNetworkAnimator _bossAnimator;
        private readonly _02.Scripts.UI.StateEventProxy _animatorProxy;
        private readonly DiceBoss _diceBoss;
        private bool _isGroggy;

        public DiceBossControl(DiceBoss diceBoss, CustomNetworkAnimator animator, _02.Scripts.UI.StateEventProxy animatorProxy)
        {
            _diceBoss = diceBoss;
            _bossAnimator = animator;
            _animatorProxy = animatorProxy;
        }

        public bool IsGroggy
        {
            get => _isGroggy;
            set
            {
                // The field and the animator bool are set together, so the getter agrees with what
                // the animation shows.
                _isGroggy = value;
                _bossAnimator.SetBool(AnimatorHash.IsGroggy, value);
            }
        }

        public async UniTask MakeItBox(CancellationToken cancellationToken)
        {
            _bossAnimator.SetTrigger(AnimatorHash.TriggerBox);
            await _animatorProxy.WaitForStateEnterByTagAsync(AnimatorHash.Box, 0, cancellationToken);

            _diceBoss.transform.position = Vector3.zero;
            _diceBoss.BossMove.StopMove();
        }
    }
}
