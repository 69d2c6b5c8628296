/*
 * Base for behaviours that react to their entity's death: Awake hooks the two abstract handlers to
 * the entity's server-death and death-animation-end events.
 */
using UnityEngine;

[RequireComponent(typeof(LivingEntity))]
public abstract class LivingEntityDrop : MonoBehaviour
{
    protected LivingEntity CurrentEntity;

    protected abstract void OnDeadAnimationEndEventHandler();
    protected abstract void OnServerDeadEventHandler(AttackEvent attackEvent);

    private void Awake()
    {
        // RequireComponent guarantees this lookup finds a LivingEntity on the same object.
        CurrentEntity = GetComponent<LivingEntity>();

        CurrentEntity.OnServerDeadEvent += OnServerDeadEventHandler;
        CurrentEntity.OnDeadAnimationEndEvent += OnDeadAnimationEndEventHandler;
    }
}
