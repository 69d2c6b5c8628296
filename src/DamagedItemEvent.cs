/*
 * Turns a pickup item into a breakable object driven by its LivingEntity. Hits arrive through
 * TakeDamagePreProcessor, which can scale them down to one point each, plays the hit effect and
 * sound, and calls OnDestroyed once the hit would empty health. While a Player holds the item,
 * each of their arc attack hits also damages it. On the client, OnClientDamageTaken shows floating
 * damage numbers for the local player's hits. Subclasses override OnDestroyed or the preprocessor
 * to add break behaviour.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using CyvaVan.Data;
using CyvaVan.GameLog;
using Mirror;
using UnityEngine;
using UnityEngine.Events;
using ZLinq;
using Random = UnityEngine.Random;

[RequireComponent(typeof(LivingEntity))]
public class DamagedItemEvent : ItemEventBehaviour, IPoolable, IPoolSpawn, IPoolDespawn, IWithData<Data.Items.Hit>
{
    /// <summary>
    /// When true, every accepted hit counts as one point, the hit is marked ignoreText, and
    /// floating damage text is hooked up in Start.
    /// </summary>
    [SerializeField] private bool isTakeNormalizedDamage = true;
    /// <summary>
    /// Notified first in OnDestroyed. Fetched in Awake, with no null check before use.
    /// </summary>
    private BreakHandle _breakHandle;
    /// <summary>
    /// Holder captured in OnHold, so OnUnHold can unsubscribe DamageSelf from the same player.
    /// </summary>
    private Player _player;

    public BreakHandle BreakHandle => _breakHandle;

    public UnityEvent<AttackEvent> OnBreakEvent;
    /// <summary>
    /// Attacker Data.Id values whose hits are cancelled in TakeDamagePreProcessor.
    /// </summary>
    [SerializeField] private List<string> ignoreAttackerIds;
    protected LivingEntity ItemLivingEntity;

    protected override void Awake()
    {
        // IsDestroyOnDead is turned off so that Kill in TakeDamagePreProcessor or OnRemove leaves
        // the object alive for OnDestroyed, effects and subclasses.
        base.Awake();
        OnSpawned();
        ItemLivingEntity = GetComponent<LivingEntity>();
        _breakHandle = GetComponent<BreakHandle>();
        ItemLivingEntity.IsDestroyOnDead = false;
    }

    public virtual void Start()
    {
        if (ItemLivingEntity == null)
        {
            ItemLivingEntity = GetComponent<LivingEntity>();
        }

        // Registered in Start, after every Awake has run. OnDestroy removes it again.
        ItemLivingEntity.TakeDamagePreProcessor.AddPreProcessor(TakeDamagePreProcessor);
        if (isTakeNormalizedDamage)
        {
            ItemLivingEntity.OnClientDamageTaken += OnClientDamageTaken;
        }
    }

    private void OnDestroy()
    {
        if (ItemLivingEntity == null)
        {
            return;
        }

        ItemLivingEntity.TakeDamagePreProcessor.RemovePreProcessor(TakeDamagePreProcessor);
        ItemLivingEntity.OnClientDamageTaken -= OnClientDamageTaken;
    }


    public virtual void OnSpawned()
    {
        ItemLivingEntity = GetComponent<LivingEntity>();
    }

    public virtual void OnDespawned()
    {
    }

    public Data.Items.Hit Data { get; set; }


    private void OnClientDamageTaken(AttackEvent attack)
    {
        Item.ReStartDisappear();
        // Text is shown only for the local player's hits or for hits with no attacker.
        if (attack.attacker != null && attack.attacker != LocalPlayer.Player)
        {
            return;
        }

        if (attack.ignoreText)
        {
            return;
        }

        // The first matching damage type wins, in this order: poison, toxic, flame, blue flame,
        // lightning, blue lightning, then critical. Otherwise EnemyDamaged is used.
        TextType textType = TextType.EnemyDamaged;
        string text = attack.damage.ToIntString();
        if ((attack.damageType & DamageType.NormalPoison) != 0)
        {
            textType = TextType.PoisonDamaged;
            text = attack.damage.ToIntString() ?? "";
        }
        else if (attack.damageType.HasAnyFlag(DamageType.Toxic))
        {
            textType = TextType.ToxicDamaged;
            text = attack.damage.ToIntString() ?? "";
        }
        else if (attack.damageType.HasAnyFlag(DamageType.NormalFlame))
        {
            textType = TextType.BurnDamaged;
            text = attack.damage.ToIntString() ?? "";
        }
        else if (attack.damageType.HasAnyFlag(DamageType.BlueFlame))
        {
            textType = TextType.BlueBurnDamaged;
            text = attack.damage.ToIntString() ?? "";
        }
        else if (attack.damageType.HasAnyFlag(DamageType.NormalLightning))
        {
            textType = TextType.LightningDamaged;
            text = attack.damage.ToIntString() ?? "";
        }
        else if (attack.damageType.HasAnyFlag(DamageType.BlueLightning))
        {
            textType = TextType.BlueLightningDamaged;
            text = attack.damage.ToIntString() ?? "";
        }
        else if (attack.isCritical)
        {
            textType = TextType.Critical;
            text = attack.damage.ToIntString() ?? "";
        }

        DisplayTextBuilder displayTextBuilder = DisplayTextUtility.GetPreset(textType).GetBuilder();
        displayTextBuilder = displayTextBuilder.SetText(text);
        // The text value is a tenth of the damage, capped at 10. Damage 45 gives 4.5, and damage
        // 250 gives 10.
        displayTextBuilder = displayTextBuilder.SetTextValue(Mathf.Min(attack.damage * 0.1f, 10f));
        displayTextBuilder = displayTextBuilder.SetPosition(transform.position + (Vector3)DisplayTextUtility.GetRandomPosition(0.3f, 0.5f));
        displayTextBuilder.Build();
    }

    protected virtual void OnDestroyed(AttackEvent attackEvent)
    {
        // BreakHandle is notified before the OnBreakEvent listeners.
        _breakHandle.OnBreak(attackEvent);
        OnBreakEvent?.Invoke(attackEvent);
    }

    protected override void OnHold(object sender, ItemEventArgs e)
    {
        base.OnHold(sender, e);
        if (Item.Holder == null)
        {
            return;
        }

        // Only Player holders are tracked. Their arc attack hits then chip the held item through
        // DamageSelf.
        if (Item.Holder.CurrentEntity is Player player)
        {
            _player = player;
            if (player == null)
            {
                return;
            }

            player.Attack.ArcAttack.OnAttackHit += DamageSelf;
        }
    }

    private void DamageSelf(Attacks.HitInfo hitInfo)
    {
        // One point of melee damage, with the holder as attacker and flagged IgnoreInvincible,
        // passed through the normal TakeDamage path and this class's preprocessor.
        ItemLivingEntity.TakeDamage(new AttackEvent
        {
            damage = 1,
            attacker = _player,
            damageType = DamageType.Melee | DamageType.IgnoreInvincible
        });
    }

    protected override void OnUnHold(object sender, ItemEventArgs e)
    {
        base.OnUnHold(sender, e);
        // Unity's bool conversion skips the unsubscribe when no player was captured or the player
        // object is destroyed.
        if (!_player)
        {
            return;
        }

        _player.Attack.ArcAttack.OnAttackHit -= DamageSelf;
    }

    /// <summary>
    /// Runs before the LivingEntity applies a hit and may rewrite the event in place. It returns
    /// early when the item is already dead, the damage is zero or less, or the attacker is on the
    /// ignore list.
    /// </summary>
    protected virtual void TakeDamagePreProcessor(AttackEvent attackEvent)
    {
        Item.ReStartDisappear();
        if (ItemLivingEntity.Health <= 0)
        {
            return;
        }

        if (attackEvent.damage <= 0)
        {
            return;
        }

        if (attackEvent.attacker != null && ignoreAttackerIds.Contains(attackEvent.attacker.Data.Id))
        {
            // An ignored attacker's hit is neutralised in the event itself: it is marked
            // unprocessable and its damage becomes zero.
            attackEvent.isProcessable = false;
            attackEvent.damage = 0;
            return;
        }

        float damage = attackEvent.damage;
        attackEvent.isCritical = false;
        if (isTakeNormalizedDamage)
        {
            damage = 1;
            attackEvent.damage = 1;
            attackEvent.ignoreText = true;
        }

        Vector2 hitPosition = attackEvent.position;
        // A zero position means none was supplied, so the effect falls back to the item sprite's
        // position.
        if (hitPosition == Vector2.zero)
        {
            hitPosition = Item.itemSpriteTransform.position;
        }

        if (Item)
        {
            HitEffect(hitPosition);
        }

        // Compares current health with this hit's damage. With health 1 and normalised damage 1,
        // the result is 0, so the item is killed and OnDestroyed runs. With health 10 and damage
        // 12 it is also destroyed.
        if (ItemLivingEntity.Health - damage <= 0)
        {
            ItemLivingEntity.Kill();
            if (NetworkServer.active)
            {
                // Only the server writes health directly.
                ItemLivingEntity.Health = 0;
            }

            OnDestroyed(attackEvent);
        }
    }

    protected override void OnRemove(object sender, ItemEventArgs e)
    {
        // The entity is killed before the base removal runs.
        ItemLivingEntity.Kill();
        base.OnRemove(sender, e);
    }

    private void HitEffect(Vector3 position)
    {
        // Items without an EffectPrefab get neither effect nor sound.
        if (Data.EffectPrefab == null)
        {
            return;
        }

        Effect effect = EffectManager.Instance.CreateEffect(Data.EffectPrefab.Value, position, Quaternion.identity, Data.EffectColor);
        if (effect.ItemEffect != null && Item != null)
        {
            effect.ItemEffect.Initialize(Item);
        }

        // The sound plays at the item's transform, while the effect uses the hit position.
        SoundManager.Instance.PlaySound(new SoundData
        {
            SoundEnum = Data.Sound, Position = transform.position,
            Volume = 1f,
            MinDistance = 0.5f
        });
    }
}
