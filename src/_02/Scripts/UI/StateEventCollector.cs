/*
 * Animator state behaviour that forwards enter, update and exit callbacks to a StateEventProxy on
 * the animator's GameObject. On the first callback it finds that proxy or adds one, then caches it
 * for later callbacks.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace _02.Scripts.UI
{
    public class StateEventCollector : StateMachineBehaviour
    {
        private StateEventProxy _proxy;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void EnsureProxy(Animator animator)
        {
            if (_proxy != null) return;

            _proxy = animator.GetComponent<StateEventProxy>();
            if (_proxy != null) return;
            
            _proxy = animator.gameObject.AddComponent<StateEventProxy>();
        }

        public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            EnsureProxy(animator);
            _proxy?.HandleStateEnter(stateInfo, layerIndex);
        }

        public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            EnsureProxy(animator);
            _proxy?.HandleStateUpdate(stateInfo, layerIndex);
        }

        public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            EnsureProxy(animator);
            // Exit also passes the tag hash of the state the layer is moving into, so the proxy
            // can tell which kind of state follows.
            int? nextHash = animator.GetNextAnimatorStateInfo(layerIndex).tagHash;
            _proxy?.HandleStateExit(stateInfo, layerIndex, nextHash);
        }
    }
}
