using System;

/// <summary>
/// 해당 인터페이스를 가지는 무기는 방향이 추가될 때, 단발 타입이라면 다른 방향으로 발사되는 로직을 구현해야합니다.
/// </summary>
public interface IAddableDirectionWeapon
{
    /// <summary>
    /// Single-shot weapons fire an extra shot in each added direction.
    /// </summary>
    void OnAddDirection(HologramHandController hologramHandController);
    void OnRemoveDirection(HologramHandController hologramHandController);
    /// <summary>
    /// angle gives the extra shot's direction.
    /// </summary>
    void AdditionalAttack(float angle);
    event Action OnAttackDirection;
}
