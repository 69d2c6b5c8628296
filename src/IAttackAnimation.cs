/// <summary>
/// Attack animation hooks, plus setters for attack value and speed and an accessor for the network
/// animator.
/// </summary>
public interface IAttackAnimation
{
    void OnAttack();
    void OnAttackReady();
    void SetAttackValue(float value);
    void SetAttackSpeed(float speed);
    CustomNetworkAnimator GetNetworkAnimator();
}
