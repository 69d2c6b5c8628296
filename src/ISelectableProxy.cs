/// <summary>
/// Keyboard down and up map onto pointer-style events.
/// </summary>
public interface ISelectableProxy
{
    // ✅ 프록시에서 받을 이벤트들
    void OnHover();           // 마우스가 올라갔을 때
    void OnUnHover();         // 마우스가 떠났을 때
    void OnDown();            // 키보드 입력 시작 시
    void OnUp();              // 키보드 입력 종료 시
    void OnSubmit();          // 제출 이벤트 (Enter 키 등)
}
