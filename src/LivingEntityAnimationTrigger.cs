/*
 * Forwards a death-animation event from the animator object to the LivingEntity in its parents,
 * and does so only on the server.
 */
using Mirror;
using UnityEngine;

public class LivingEntityAnimationTrigger : MonoBehaviour, IPoolable
{
    private LivingEntity _livingEntity;

    protected virtual void Start()
    {
        // The entity is found once, in Start, so the animation event relies on Start having run
        // first.
        _livingEntity = GetComponentInParent<LivingEntity>();
    }

    public virtual void OnSpawned() { }
    public virtual void OnDespawned() { }

    // Animation Event
    public void OnDead()
    {
        if (!NetworkServer.active)
            return;

        _livingEntity.OnDeadAnimationEnd();
    }
}
