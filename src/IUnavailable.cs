/// <summary>
/// 사망시 호출되어야할 콜백이 있는경우 상속
/// </summary>
public interface IUnavailable
{
    /// <summary>
    /// Callbacks registered here run when the owner dies.
    /// </summary>
    public void RegisterUnavailableCallback(System.Action callback);
}
