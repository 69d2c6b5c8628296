/*
 * Contract for an AI behaviour state: OnEnter receives the controller, OnUpdate runs the state,
 * OnExit ends it, and implementers also draw gizmos.
 */
using UnityEngine;

namespace AI.PlayerControllerState
{
    public interface IAIBehavior : IDrawGizmos
    {
        bool IsCompleted { get; }
        float SearchRange { get; }
        bool IsAggressive { get; }

        // 상태 진입
        void OnEnter(AIPlayerController controller);

        // 상태 업데이트
        void OnUpdate();

        // 상태 종료
        void OnExit();
    }
}
