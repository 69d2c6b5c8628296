/*
 * Runs one IAIState action at a time for an AIPlayerController. OnEnter stores the controller and
 * clears completion, and each OnUpdate then ticks the current action until IsCompleted is set.
 * Actions are swapped through ChangeAction. It exits the old action, binds the controller to the
 * new one and enters it. Passing null instead resets the controller's path.
 */
using UnityEngine;

namespace AI.PlayerControllerState
{
    public abstract class BaseAIBehavior : IAIBehavior, IDrawGizmos
    {
        protected AIPlayerController Controller;
        protected IAIState CurrentAction;

        public bool IsCompleted { get; protected set; }

        public float SearchRange { get; protected set; }

        public bool IsAggressive { get; protected set; }

        public string ActiveActionName => CurrentAction?.GetType().Name ?? "None";

        protected BaseAIBehavior(float searchRange = float.PositiveInfinity, bool isAggressive = true)
        {
            SearchRange = searchRange;
            IsAggressive = isAggressive;
        }

        public virtual void OnEnter(AIPlayerController controller)
        {
            Controller = controller;
            IsCompleted = false;
        }

        public virtual void OnUpdate()
        {
            // ForceComplete only stops the ticking here and leaves CurrentAction in place; OnExit
            // is what exits and clears it.
            if (IsCompleted) return;

            // 현재 실행 중인 작업이 있으면 실행
            CurrentAction?.OnUpdate();
        }

        public void ForceComplete()
        {
            IsCompleted = true;
        }

        public void AdvanceAction()
        {
            ChangeAction(null);
        }

        public void InterruptWithAction(IAIState action)
        {
            ChangeAction(action);
        }

        public virtual void OnExit()
        {
            if (CurrentAction is IExit exitAction)
            {
                exitAction.OnExit();
            }

            CurrentAction = null;
        }

        protected void ChangeAction(IAIState newAction)
        {
            if (CurrentAction is IExit exitAction)
            {
                exitAction.OnExit();
            }

            CurrentAction = newAction;

            // A null action ends the current step, so the tracker's path is reset and no path from
            // the previous action is left on it.
            if (CurrentAction == null)
            {
                Controller?.DestinationTracker.ResetPath();
                return;
            }

            // The controller is bound before OnEnter so the action can use it while entering; if
            // this behavior's OnEnter has not run yet, Controller is still null here.
            CurrentAction.SetAIController(Controller);

            // IEnter 구현 여부 확인
            if (CurrentAction is IEnter enterAction)
            {
                enterAction.OnEnter();
            }
        }

        public virtual void OnDrawGizmos()
        {
            CurrentAction?.OnDrawGizmos();
        }
    }
}
