using UnityEngine;

namespace AI.PlayerControllerState
{

    /// <summary>
    /// A state must receive its controller through SetAIController before OnUpdate can act on it.
    /// </summary>
    public interface IAIState : IUpdate, IDrawGizmos
    {
        //상태 변경 완료 여부
        bool IsFinished { get; }

        void SetAIController(IAIPlayerController controller);
    }

    /// <summary>
    /// IEnter, IUpdate and IExit are separate, so a state only implements the hooks it needs and
    /// callers can test for each one.
    /// </summary>
    public interface IEnter
    {
        //상태 변경 초기화
        void OnEnter();

    }
    public interface IUpdate
    {
        //상태별 작업 수행
        void OnUpdate();

    }

    public interface IExit
    {
        //상태 초기화
        void OnExit();
    }
}
