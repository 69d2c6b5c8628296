/// <summary>
/// UI를 메니저(ex-upgradeUIManager)에 등록해야 할 때 사용하는 인터페이스
/// </summary>
public interface IUIComponent
{
    /// <summary>
    /// Call Register so the managing UI manager can track the component.
    /// </summary>
    void Register();
}
