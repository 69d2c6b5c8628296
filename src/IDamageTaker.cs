/*
 * Lets any type accept damage through one method taking an AttackEvent.
 */
using UnityEngine;

public interface IDamageTaker
{
    void OnTakeDamage(AttackEvent attackEvent);
}
