/*
 * Networked weapon component that keeps a weapon's data, rank and cooldown in step between server
 * and clients, and pushes their stat modifiers onto the holding player. Setting Data rebuilds a
 * WeaponRankController and reapplies any stored rank. The server rolls a random rank on start and
 * broadcasts it, while non-host clients that start later ask for it by command and get it back by
 * TargetRpc. Equip, UnEquip and ApplyRankStat add and remove modifiers with this component as
 * their source. CoolTime grows each frame and gates attacks. Two badge subclasses at the end only
 * supply upgrade ids.
 */
using System;
using Cysharp.Threading.Tasks;
using CyvaVan.Data;
using CyvaVan.Ui.UiColor;
using Mirror;
using R3;
using UnityEngine;
using Data.Weapons;
using Data.Badges;
using Data.Stats;
using Data.Traits;
using ObservableCollections;
using Random = UnityEngine.Random;

public class NetworkWeapon : NetworkBehaviour, IWithData<Weapon>, IPoolable
{
    /// <summary>
    /// Can be null; the Data getter throws in that case, so GetFormattedWeaponName and
    /// CalculateAttackCount check this field directly instead.
    /// </summary>
    public Weapon _data;
    protected Player Player;
    private Item _weaponItem;
    protected PlayerAttack PlayerAttack;
    protected PlayerWatching PlayerWatching;
    private WeaponRank _rank;
    public WeaponRankController RankController { get; private set; }
    /// <summary>
    /// The setter reverts the old controller before replacing it, then runs Initialize with the new
    /// data, and only afterwards reapplies a stored non-Common rank.
    /// </summary>
    public Weapon Data
    {
        get => _data ?? throw new NullReferenceException();
        set
        {
            _data = value;
            if (RankController != null)
                RankController.Revert();
            RankController = new WeaponRankController(_data, this);
            Initialize();
            if (_rank != WeaponRank.Common)
                RankController.ApplyRank(_rank);
        }
    }

    /// <summary>
    /// CoolTime starts at 1 and ResetCoolTime sets it to 0, so the weapon can attack only after it
    /// has gathered more than 1; exactly 1 is not enough.
    /// </summary>
    public bool CanAttack => CoolTime > 1f;
    public virtual bool CanAttackButton => true;

    public Player WeaponHolder => Player;

    /// <summary>
    /// Formats the trait name into the rank name when the item has a trait id other than "None" or
    /// empty, then formats that result into the rank's color string.
    /// </summary>
    public string GetFormattedWeaponName()
    {
        if (_data == null) return "";

        var weaponName = WeaponName.CurrentValue;
        var rank = RankController.RankData.Rank.Value;
        var colorText = LanguageManager.Text(rank.ToColorStringId());
        var rankNameText = LanguageManager.Text(rank.ToDisplayStringId());

        // The item lookup uses WeaponName's current value as its id.
        var item = Database.Search<Data.Items.Item>(weaponName);
        switch (item.TraitId)
        {
            case "None" or "":
                break;
            default:
            {
                var trait = Database.Search<Data.Traits.Trait>(item.TraitId);
                rankNameText = rankNameText.Format(LanguageManager.Text(trait.NameId));
                break;
            }
        }
        return colorText.Format(rankNameText);
    }


    /// <summary>
    /// When an Item component exists, assigning Data already builds a controller; the last line
    /// builds another one over _data, which stays null without an Item.
    /// </summary>
    protected virtual void Awake()
    {
        _weaponItem = GetComponent<Item>();
        if (_weaponItem)
            Data = Database.Search<Weapon>(_weaponItem.Data.Id);


        RankController = new WeaponRankController(_data, this);
    }

    protected virtual void OnDestroy()
    {
        OnDespawned();
    }

    /// <summary>
    /// For pooled reuse, builds a fresh controller and reapplies the stored rank; OnDespawned
    /// reverts it, and OnDestroy goes through that same revert.
    /// </summary>
    public void OnSpawned()
    {
        RankController = new WeaponRankController(_data, this);
        if (_rank != WeaponRank.Common)
            RankController.ApplyRank(_rank);
    }
    public void OnDespawned() => RankController.Revert();

    public override void OnStartClient()
    {
        base.OnStartClient();

        // On a host the client side shares the server's state, so only pure clients request the
        // rank.
        if (!NetworkServer.active)
            CmdRequestRank();
    }

    /// <summary>
    /// Any client may call this; Mirror fills sender with the caller's connection, so only that
    /// client gets the reply.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdRequestRank(NetworkConnectionToClient sender = null)
    {
        TargetSetRank(sender, _rank);
    }

    [TargetRpc]
    private void TargetSetRank(NetworkConnection target, WeaponRank rank)
    {
        _rank = rank;
        RankController.ApplyRank(rank);
        ApplyRankStat();
    }

    /// <summary>
    /// The server rolls the rank once and stores it, so later requests and respawns reuse it, then
    /// broadcasts it to current clients.
    /// </summary>
    public override void OnStartServer()
    {
        base.OnStartServer();
        RankController.ApplyRandomRank();
        _rank = RankController.RankData.Rank.CurrentValue;
        RpcSetRank(_rank);
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        RankController.Revert();
    }

    [ClientRpc]
    public void RpcSetRank(WeaponRank rank)
    {
        _rank = rank;
        RankController.ApplyRank(rank);
        ApplyRankStat();
    }


    public virtual void OnAttackStart()
    {
    }

    /// <summary>
    /// Gain per frame is frame time times the inverse time scale times the holder's attack speed,
    /// e.g. 0.02 × 1 × 1.5 = 0.03, so it takes 34 frames to get from 0 past 1. Needs Player to be
    /// set.
    /// </summary>
    public virtual void OnUpdate()
    {
        var charge = Time.deltaTime * MonoSingleton<TimeManager>.Instance.InverseTimeScale *
                 Player.Stat.AttackSpeed.Value;
        CoolTime += charge;
    }

    /// <summary>
    /// While no one holds the weapon, the cooldown still recovers, scaled by the rank's
    /// attack-speed data instead of a player stat.
    /// </summary>
    private void Update()
    {
        if (WeaponHolder == null)
        {
            var delta = RankController.RankData.AttackSpeed.Apply(Time.deltaTime *
                                                                  MonoSingleton<TimeManager>.Instance.InverseTimeScale);
            CoolTime += delta;
        }
    }

    public virtual void OnLocalAttackButtonUpEnd()
    {
    }

    public virtual void OnAttackEnd()
    {
    }


    protected virtual void Initialize()
    {
    }

    /// <summary>
    /// Base damage comes from the player and is jittered by the error range; knockback values come
    /// from player stats and the direction is fixed to the right.
    /// </summary>
    public virtual AttackEventBuilder GetAttackEvent()
    {
        if (!Player)
            throw new NullReferenceException();

        float damage = Player.GetWeaponDamage();
        damage = CalculateErrorRange(damage);
        AttackEventBuilder builder =
            new AttackEventBuilder(Player, damage)
                .SetAttacker(Player)
                .SetKnockBackTime(Player.Stat.KnockBackTime.Value)
                .SetDirection(Vector2.right)
                .SetIsCritical(Player.IsCritical);

        builder.SetStrength(Player.Stat.KnockBackPower.Value);
        return builder;
    }

    /// <summary>
    /// The float Random.Range gives a value between -1 and 1, so damage 100 with an error range of
    /// 10 lands between 90 and 110.
    /// </summary>
    protected float CalculateErrorRange(in float damage)
    {
        return damage + Random.Range(1f, -1f) * Data.Stat.AttackErrorRange * damage / 100;
    }

    public virtual void ChangeAnimator()
    {
        if (!PlayerAttack) return;
        if (Data.AnimatorOverrideController.Value)
            PlayerAttack.playerAnimation.ApplyWeaponAnimation(Data.AnimatorOverrideController);
    }

    /// <summary>
    /// Stat modifiers are added only on the server: rank stats first, then one modifier from this
    /// weapon for each entry in Data.Stat.Stats. The weapon is registered with the attack component
    /// only when PlayerAttack is set.
    /// </summary>
    public virtual void Equip()
    {
        if (!Player)
            throw new NullReferenceException();

        if (NetworkServer.active)
        {
            ApplyRankStat();

            foreach (var kvp in Data.Stat.Stats)
            {
                Player.Stat[kvp.Key].AddStatModifier(kvp.Value.GetModifier(this));
            }
        }

        if (!PlayerAttack) return;
        Player.Attack.SetWeapon(this);
        PlayerAttack.playerAnimation.ResetClipAttackMultiplier();
    }

    /// <summary>
    /// On the server this first removes every modifier from this source, including ones Equip added
    /// earlier, so Equip calls it before adding the weapon's own stats.
    /// </summary>
    private void ApplyRankStat()
    {
        if (!Player) return;

        if (NetworkServer.active)
            Player.Stat.RemoveStatModifiersFromSource(this);

        // Modifier를 통해 추가되는 스탯들
        Player.Stat.AttackSpeed.AddStatModifier(RankController.RankData.AttackSpeed.GetModifier(this));
        Player.Stat.CriticalPercent.AddStatModifier(RankController.RankData.CriticalChance.GetModifier(this));
        Player.Stat.KnockBackPower.AddStatModifier(RankController.RankData.KnockbackPower.GetModifier(this));
    }

    /// <summary>
    /// Releases the attack button before removing this weapon's modifiers; removal happens only on
    /// the server.
    /// </summary>
    public virtual void UnEquip()
    {
        if (!Player) return;
        if (PlayerAttack)
            PlayerAttack.OnAttackButtonUp();
        if (NetworkServer.active)
            Player.Stat.RemoveStatModifiersFromSource(this);
    }

    /// <summary>
    /// A null player clears PlayerAttack but leaves PlayerWatching as it was. On the server, client
    /// authority moves to the new holder's connection before the weapon handler switches to this
    /// weapon.
    /// </summary>
    public virtual void SetPlayer(Player player)
    {
        Player = player;

        if (!player)
        {
            PlayerAttack = null;
            return;
        }

        if (NetworkServer.active)
        {
            if (player.connectionToClient != null)
                netIdentity.RemoveClientAuthority();
            netIdentity.AssignClientAuthority(player.connectionToClient);
        }
        PlayerAttack = player.Attack;
        PlayerWatching = player.Watching;

        player.WeaponHandler.ChangeWeapon(this);
    }

    /// <summary>
    /// Same holder and authority handling as SetPlayer, but it does not cache attack components or
    /// notify the weapon handler.
    /// </summary>
    public virtual void SetPlayerForDummy(Player player)
    {
        Player = player;
        if (!player) return;

        if (!NetworkServer.active) return;
        if (player.connectionToClient != null)
            netIdentity.RemoveClientAuthority();
        netIdentity.AssignClientAuthority(player.connectionToClient);
    }

    public void ResetCoolTime()
    {
        CoolTime = 0;
    }

    public virtual void OnReloadEnd()
    {
    }

    /// <summary>
    /// Resets the combo counter through Player.Attack even when the PlayerAttack field is unset;
    /// only stopping the trigger needs that field.
    /// </summary>
    public virtual void OnAttackAnimationWaitEnd()
    {
        if (!Player)
            throw new NullReferenceException();
        Player.Attack.AttackCount = 0;
        if (!PlayerAttack) return;

        PlayerAttack.playerAnimation.StopAttackTrigger();
    }

    public virtual void OnAttackAnimationEnd()
    {
        Player?.Attack.RemoveAttackCondition();
    }

    public virtual void OnEnterAttackAnimation()
    {
        PlayWeaponSound();
    }

    /// <summary>
    /// SoundEnum.None stands for the weapon's own configured sound effect.
    /// </summary>
    protected void PlayWeaponSound(SoundEnum soundEnum = SoundEnum.None, float volume = 1f)
    {
        if (soundEnum == SoundEnum.None)
            soundEnum = Data.SoundEffect;
        // On the server, the sound goes out through a ClientRpc so every client plays
        // it. Elsewhere it plays only locally.
        if (NetworkServer.active)
        {
            RpcPlaySound(soundEnum, volume);
            return;
        }
        PlaySound(soundEnum, volume);
    }


    /// <summary>
    /// Wraps the combo: with ComboCount 3, an AttackCount of 3 goes back to 1, while 1 or 2 just
    /// increases by one.
    /// </summary>
    public virtual void CalculateAttackCount()
    {
        if (!Player) return;
        if (_data == null) return;

        if ((int)Player.Attack.AttackCount + 1 > _data.Stat.ComboCount)
        {
            Player.Attack.AttackCount = 1;
            return;
        }

        Player.Attack.AttackCount++;
    }

    public virtual void OnLocalAttackButtonDown()
    {
    }
    

    /// <summary>
    /// Lets a client without authority ask the server to broadcast a sound to all clients.
    /// </summary>
    [Command(requiresAuthority = false)]
    protected void CmdPlaySound(SoundEnum soundEnum, float volume = 1f)
    {
        RpcPlaySound(soundEnum, volume);
    }
    [ClientRpc]
    protected virtual void RpcPlaySound(SoundEnum soundEnum,float volume)
    {
        PlaySound(soundEnum, volume);
    }

    /// <summary>
    /// Plays nothing when there is no SoundManager or no holder. The sound sits at the attack
    /// transform if there is one, otherwise at the player's center, and is heard from 0.2 to 6
    /// units.
    /// </summary>
    protected virtual void PlaySound(SoundEnum soundEnum, float volume)
    {
        if (!MonoSingleton<SoundManager>.IsExist)
            return;
        if (!Player)
            return;
        
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
        {
            SoundEnum = soundEnum,
            Position = PlayerAttack == null ? Player.CenterPos : PlayerAttack.transform.position,
            Volume = volume,
            MinDistance = 0.2f,
            MaxDistance = 6f
        });

    }




    public virtual void OnExitAttackAnimation()
    {
    }

    public virtual void OnWeaponTriggerEvent1()
    {
    }

    public virtual void OnWeaponSpriteRenderingOrNot(bool isRendering)
    {
    }

    public virtual void OnEatHandActiveChanged(bool active)
    {
    }

    protected float CoolTime { get; set; } = 1f;
    /// <summary>
    /// Reactive value read by GetFormattedWeaponName as the item id.
    /// </summary>
    public ReactiveProperty<string> WeaponName { get; set; } = new();
}

/// <summary>
/// Badge subclasses only supply the upgrade id that the base class uses.
/// </summary>
public class AddTraitSlotBadge1 : AddTraitSlotBadge
{
    protected override string UpgradeId => "Badge_AddTraitSlot_1";
}

public class AddTraitSlotBadge2 : AddTraitSlotBadge
{
    protected override string UpgradeId => "Badge_AddTraitSlot_2";
}
