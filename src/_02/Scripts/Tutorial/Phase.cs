using System;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace _02.Scripts.Tutorial
{
    /// <summary>
    /// One step of the tutorial. A phase runs from StartPhase to EndPhase; the phases above it in the
    /// hierarchy are told when it starts and ends, so the root can show the step that is running.
    /// </summary>
    public abstract class Phase : MonoBehaviour
    {
        private Phase _parentPhase;
        private UniTaskCompletionSource _endSource = new UniTaskCompletionSource();

        public bool IsRunning { get; private set; }

        /// <summary>
        /// Raised each time the phase ends, after the phases above it have heard.
        /// </summary>
        public event Action OnEnd;

        protected virtual void Awake()
        {
            _parentPhase = transform.parent ? transform.parent.GetComponentInParent<Phase>() : null;
        }

        /// <summary>
        /// The ancestors hear of the start before OnStartPhase runs, so children that this phase
        /// starts at once are reported after it.
        /// </summary>
        public void StartPhase()
        {
            _endSource = new UniTaskCompletionSource();
            IsRunning = true;
            for (var parent = _parentPhase; parent; parent = parent._parentPhase)
            {
                parent.ChildPhaseStarted(this);
            }
            OnStartPhase();
        }

        protected void EndPhase()
        {
            IsRunning = false;
            OnEndPhase();
            for (var parent = _parentPhase; parent; parent = parent._parentPhase)
            {
                parent.ChildPhaseEnded(this);
            }
            OnEnd?.Invoke();
            _endSource.TrySetResult();
        }

        public UniTask WaitForEndAsync()
        {
            return _endSource.Task;
        }

        protected abstract void OnStartPhase();

        protected abstract void OnEndPhase();

        protected virtual void ChildPhaseStarted(Phase phase)
        {
        }

        protected virtual void ChildPhaseEnded(Phase phase)
        {
        }
    }
}
