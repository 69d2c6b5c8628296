/// <summary>
/// Reset runs at game start to restore state and parameters.
/// </summary>
public interface IAnimation
{
    /// <summary>
    /// 게임 시작시 애니메이션 초기화(상태, 파라미터 등)
    /// </summary>
    void Reset();
}
