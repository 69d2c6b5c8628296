using UnityEngine;

/// <summary>
/// 해당 인터페이스는 AI 스크립트에서 사용할 모든 기능의 기본 규칙을 정의합니다. 그로 인해 
/// 훗날 해당 인터페이스 구현이 변경되는 경우 컴파일 단계에서 에러를 발생시키므로 인터페이스도 
/// 같이 수정해주는 것이 바람직합니다.
/// </summary>
public interface IAIPlayerController
{
    /// <summary>
    /// Contract for AI scripts; a change here fails to compile every implementation until updated.
    /// </summary>
    PlayerController PlayerController { get; }
    DestinationTracker DestinationTracker { get; }
    LivingEntity CurrentTarget { get; set; }
    /// <summary>
    /// T must be a class state with a parameterless constructor, so states can be made on demand.
    /// </summary>
    bool TryChangeState<T>() where T : class, AI.PlayerControllerState.IAIState, new();
    T GetState<T>() where T : class, AI.PlayerControllerState.IAIState, new();
    /// <summary>
    /// direction is a Vector2; its expected length is up to the implementation.
    /// </summary>
    void ExecuteRollToward(Vector2 direction);
}
