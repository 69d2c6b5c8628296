/*
 * Base component that drives an entity's Animator and tracks IsPlaying across pooling, death and
 * freezing. Freeze changes and death are relayed to clients through ClientRpc calls, and OnSpawned
 * rebinds the animator so a reused pooled object starts from its default pose.
 */
using Mirror;
using UnityEngine;

/// <summary>
/// 개체 애니메이션 인터페이스
/// </summary>
public abstract class LivingEntityAnimation : LivingEntityComponent, IPoolable, ILivingEntityAnimation
{
    private static readonly int IsDead = Animator.StringToHash("IsDead");

    [SerializeField]
    protected Animator animator;

    public bool IsPlaying { get; protected set; }

    protected override void Awake()
    {
        base.Awake();
        // Replaces any serialized Animator with the first one found in children.
        animator = GetComponentInChildren<Animator>();
        // Only the server subscribes, because the handler is an RPC that relays the freeze state
        // to clients.
        if (NetworkServer.active)
        {
            CurrentEntity.OnFreezeChanged += RpcOnFreezeChanged;
        }
    }

    public void OnHit()
    {

    }

    [ClientRpc]
    public void OnDead(AttackEvent attackEvent)
    {
        animator.SetBool(IsDead, true);
        IsPlaying = true;
    }

    public virtual void Reset()
    {
        animator.Rebind();
    }

    public virtual void OnSpawned()
    {
        IsPlaying = true;
        Reset();
    }

    public virtual void OnDespawned()
    {
        IsPlaying = false;
    }

    [ClientRpc]
    private void RpcOnFreezeChanged(bool isFreeze)
    {
        // A dead entity keeps IsPlaying true, so later freeze changes cannot stop its death
        // animation.
        if (!CurrentEntity.IsDead)
        {
            IsPlaying = !isFreeze;
        }
    }
}
