/*
 * Receives animation-event calls and forwards the attack hit to the parent's Attack component,
 * doing nothing if none was found in Start.
 */
using UnityEngine;

public class EnemyAnimationTrigger : LivingEntityAnimationTrigger
{
    private Attack _attack;
    private Movement _movement;

    protected override void Start()
    {
        base.Start();
        _attack = GetComponentInParent<Attack>();
        _movement = GetComponentInParent<Movement>();
    }

    public void Attack()
    {
        if (_attack == null)
            return;
        _attack.OnAttack();
    }

    public void AttackEnd()
    {
        if (_attack == null)
            return;
    }
}
