using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// 매니저로 관리되는 UI를 구현하는 인터페이스
/// CloseOnScreenClick() 또는 ESC 키 처리를 위한 메서드도 포함
/// </summary>
public interface IManagedUI
{
    Transform Transform { get; }

    /// <summary>
    /// UI를 숨기는 메서드 (파괴 대신 비활성화 처리)
    /// </summary>
    UniTask Hide();

    /// <summary>
    /// UI를 닫아야 하는지 확인하는 메서드
    /// true 반환 시 UI를 닫고, false 반환 시 닫지 않음
    /// </summary>
    bool OnCloseRequested();

    /// <summary>
    /// UI를 최상위로 올리는 메서드
    /// </summary>
    void MoveToFront();

    /// <summary>
    /// UI가 포커스를 잃었을 때 호출되는 메서드
    /// </summary>
    void OutOfFocus();
}
