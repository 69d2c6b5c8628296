/*
 * An Attack whose OnAttack does nothing, so executing it runs only the base Attack behaviour.
 */
using UnityEngine;

public class DummyAttack : Attack
{
    protected override void OnAttack(Vector2 direction)
    {

    }
}
