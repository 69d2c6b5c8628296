/*
 * Base for components that react to the sibling Attack's attack event; Start subscribes so
 * subclasses receive each fired direction.
 */
using UnityEngine;

namespace AttackEffects
{
    public abstract class AttackEffect : MonoBehaviour
    {
        protected Attack Attack;
        
        protected virtual void Start()
        {
            Attack = GetComponent<Attack>();
            Attack.OnAttackEvent += OnAttackEvent;
        }
        
        protected abstract void OnAttackEvent(Vector2 direction);
    }
}
