/*
 * Swaps the boss between its default hands and a separate animated hand set while clap and fist
 * animations play. Each In method raises AnimationHandVisible, fires its animator trigger and
 * awaits the end of the tagged state, and the matching Out method fires its trigger, awaits, and
 * only then clears the flag. While the OnEnable subscription is live, every change of the flag
 * reaches OnAnimationHandVisibleChanged, which toggles the hand objects and the rotation component
 * together.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using R3;
using UnityEngine;
using _02.Scripts.UI;

namespace Prototype.Boss.MagneticBoss
{
    public class BossSpriteAnimation : MonoBehaviour
    {
        [SerializeField] private Animator animator;
        [SerializeField] private BossRotation bossRotation;
        [SerializeField] private GameObject defaultHandParentObject;
        [SerializeField] private GameObject defaultHandParentObject2;
        [SerializeField] private GameObject animationHandParentObject;
        [SerializeField] private StateEventProxy stateEventProxy;

        /// <summary>
        /// Stays true from an In call until the matching Out animation has finished, so the
        /// animated hand remains shown between the two calls.
        /// </summary>
        public readonly ReactiveProperty<bool> AnimationHandVisible = new ReactiveProperty<bool>(false);

        private System.IDisposable _animationHandVisibleSubscription;

        private void Awake()
        {
        }

        private void OnEnable()
        {
            _animationHandVisibleSubscription =
                AnimationHandVisible.Subscribe(OnAnimationHandVisibleChanged);
        }

        private void OnDisable()
        {
            // The subscription is disposed before the reset to false, so the reset does not run
            // the handler; the next OnEnable subscription applies the flag's current value again.
            _animationHandVisibleSubscription?.Dispose();
            _animationHandVisibleSubscription = null;
            AnimationHandVisible.Value = false;
        }

        private void OnAnimationHandVisibleChanged(bool isVisible)
        {
            // Runs on both show and hide, so the rotation is set to the same angle before it is
            // switched off or back on.
            bossRotation.SetAngle(225);
            bossRotation.enabled = !isVisible;
            animationHandParentObject.SetActive(isVisible);
            defaultHandParentObject.SetActive(!isVisible);
            defaultHandParentObject2.SetActive(!isVisible);
        }

        public async UniTask PlayClapInAnimationAsync(CancellationToken cancellationToken)
        {
            AnimationHandVisible.Value = true;
            animator.SetTrigger(AnimatorHash.ClapInTrigger);
            // Awaits the end of the state tagged ClapInName on layer 0; the flag stays true
            // afterwards until PlayClapOutAnimationAsync finishes.
            await stateEventProxy.WaitForStateEndByTagAsync(AnimatorHash.ClapInName, 0,
                cancellationToken);
        }

        public async UniTask PlayClapOutAnimationAsync(CancellationToken cancellationToken)
        {
            animator.SetTrigger(AnimatorHash.ClapOutTrigger);
            await stateEventProxy.WaitForStateEndByTagAsync(AnimatorHash.ClapOutName, 0,
                cancellationToken);
            // If the await above ends by throwing, this line is skipped and the animated hand
            // stays visible until something else clears the flag.
            AnimationHandVisible.Value = false;
        }

        public async UniTask PlayFistInAnimationAsync(CancellationToken cancellationToken)
        {
            AnimationHandVisible.Value = true;
            animator.SetTrigger(AnimatorHash.FistInTrigger);
            await stateEventProxy.WaitForStateEndByTagAsync(AnimatorHash.FistInName, 0,
                cancellationToken);
        }

        public async UniTask PlayFistOutAnimationAsync(CancellationToken cancellationToken)
        {
            animator.SetTrigger(AnimatorHash.FistOutTrigger);
            await stateEventProxy.WaitForStateEndByTagAsync(AnimatorHash.FistOutName, 0,
                cancellationToken);
            AnimationHandVisible.Value = false;
        }
    }
}
