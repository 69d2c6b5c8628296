/// <summary>
/// Movement animation hooks for moving and attacking state changes, plus the current move speed.
/// </summary>
public interface IMovementAnimation
{
    void OnMoveStateChanged(bool isMoving);

    void OnIsAttackingChanged(bool isAttacking);

    void SetMoveSpeed(float moveSpeed);
}
