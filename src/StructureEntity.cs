/*
 * Keeps a networked structure's health on the server and mirrors damage, destruction and healing
 * to clients. Damage and heals change the synced health, then call client RPCs that raise the
 * matching events and play hit highlights, heal particles and floating heal text. When health
 * reaches zero, a client destroy RPC is sent and the server destroyed event is raised.
 */
using Mirror;
using UnityEngine;
using UnityEngine.Serialization;

public class StructureEntity : Entity, IDamageTaker, IHealTaker
{
    [SerializeField]
    private GameObject healParticlePrefab;

    [SerializeField]
    protected float maxHealth = 200;

    public delegate void OnDamageTakenDelegate(AttackEvent attackEvent);

    public event OnDamageTakenDelegate OnDamageTaken;

    public delegate void OnDestroyedDelegate(AttackEvent attackEvent);

    public event OnDestroyedDelegate OnServerDestroyed;

    public event OnDestroyedDelegate OnClientDestroyed;

    public delegate void OnHealTakenDelegate(HealEvent healEvent);

    public event OnHealTakenDelegate OnHealTaken;

    /// <summary>
    /// Synced from server to clients; subclasses write it through the protected setter.
    /// </summary>
    [SyncVar] float _health;

    public float Health
    {
        get => _health;
        protected set => _health = value;
    }

    public bool IsDead { get; private set; }

    protected EntityHighLight EntityHighLight;

    protected override void Awake()
    {
        base.Awake();
        EntityHighLight = new EntityHighLight(this);
    }


    public virtual void OnTakeDamage(AttackEvent attackEvent)
    {
        // At or below zero, nothing is sent, so a dead structure does not raise its destroy events
        // again.
        if (Health <= 0f)
        {
            Health = 0;
            return;
        }

        Health -= attackEvent.damage;
        RpcTakeDamage(attackEvent);

        // Example: 30 health and 50 damage gives -20, so the destroy RPC and server event fire and
        // health is clamped back to 0.
        if (Health > 0f) return;

        RpcDestroy(attackEvent);
        OnServerDestroyed?.Invoke(attackEvent);
        Health = 0;
    }

    protected void InvokeServerDestroyed(AttackEvent attackEvent)
    {
        OnServerDestroyed?.Invoke(attackEvent);
    }

    [ClientRpc]
    protected void RpcDestroy(AttackEvent attackEvent)
    {
        IsDead = true;
        OnClientDestroyed?.Invoke(attackEvent);
    }

    [ClientRpc]
    public virtual void RpcTakeDamage(AttackEvent attackEvent)
    {
        OnDamageTaken?.Invoke(attackEvent);
        EntityHighLight?.Hit(attackEvent);
    }

    [Server]
    public void OnTakeHeal(HealEvent healEvent)
    {
        if (IsDead) return;
        // The negated comparison rejects NaN amounts as well as negative ones.
        if (!(healEvent.HealAmount >= 0f)) return;

        Health += healEvent.HealAmount;
        // Example: 190 health plus 25 gives 215, capped to 200 with the default maxHealth.
        Health = Mathf.Min(Health, maxHealth);

        RpcTakeHeal(healEvent);
    }

    [ClientRpc]
    public void RpcTakeHeal(HealEvent healEvent)
    {
        var position = transform.position;
        PoolManager.Get(healParticlePrefab).transform.position = position;
        OnHealTaken?.Invoke(healEvent);

        DisplayTextUtility.GetPreset(TextType.Heal).GetBuilder()
            .SetText("+" + healEvent.HealAmount.ToIntString())
            .SetPosition(position + (Vector3)DisplayTextUtility.GetRandomPosition(0.5f, 1f, 30f)).Build();
    }

    public void SetHealth(float health)
    {
        Health = health;
    }
}
