/*
 * Keeps the attack's weapon scale equal to the player's attack range stat, subscribing in Awake
 * and applying the current value at once.
 */
using Mirror;
using UnityEngine;

public class PlayerWeaponScaleController : NetworkBehaviour
{
    private Player _player;
    void Awake()
    {
        _player = GetComponent<Player>();
        _player.Stat.AttackRange.OnValueChanged += OnAttackRangeChanged;
        OnAttackRangeChanged(0, _player.Stat.AttackRange.Value);
    }

    private void OnAttackRangeChanged(float prev, float current)
    {
        _player.Attack.WeaponScale = current;
    }
}
