using System;

/// <summary>
/// 이펙트가 존재하거나 상태 이상이 있는 아이템 구현 시 구현하는 인터페이스
/// 해당 이벤트를 호출하면 UseItemEventReceiver에서 들고 있는 이펙트 또는 상태 이상이 실행
/// </summary>
public interface ITriggerItem
{
    /// <summary>
    /// Raising OnTrigger runs the item's effect or status ailment.
    /// </summary>
    public event Action OnTrigger;
}
