/*
 * Base for networked ranged weapons: tracks a magazine, fires through an overridable Shot and
 * reloads through the owner's PlayerReload. Initialize fetches the projectile data by weapon id
 * and fills the magazine from the rank's size. OnAttackStart spends ammo and fires; on the last
 * round it raises the use-all event and starts the reload animation, and OnReload later refills.
 * Listeners get (current, max) through OnAmmoUpdated. A bullet's creation is announced locally,
 * then relayed through a server command to a ClientRpc so other clients set up their copy the same
 * way.
 */
using System;
using _02.Scripts;
using Data.Weapons;
using Mirror;
using UnityEngine;

public abstract class ProjectileWeapon : NetworkWeapon, IAmmoWeapon, IDisposable, IAddableDirectionWeapon
{
    private int _currentAmmo;

    [SyncVar(hook = nameof(UpdateMaxAmmo))]
    private int _maxAmmo;
    private AmmoType _ammoType;

    protected PlayerReload PlayerReload;

    protected override void Awake()
    {
        base.Awake();
    }
    
    public void UpdateMaxAmmo(int _, int newValue)
    {
        OnAmmoUpdated?.Invoke(_currentAmmo, newValue);
    }

    private void UpdateCurrentAmmo(int _, int newValue)
    {
        OnAmmoUpdated?.Invoke(newValue, _maxAmmo);
    }

    public int CurrentAmmo
    {
        get => _currentAmmo;
        set
        {
            // Writes are ignored unless this weapon's PlayerAttack is the local player's.
            if (PlayerAttack != PlayerManager.Local.PlayerAttack) return;
            _currentAmmo = value;
            // Only Normal ammo raises it.
            if (AmmoType == AmmoType.Normal)  OnAmmoUpdated?.Invoke(_currentAmmo, MaxAmmo);
        }
    }

    public Projectile? ProjectileWeaponData { get; private set; }

    public int MaxAmmo
    {
        // Base size plus the owner's magazine bonus, truncated: 12 + 3.7 gives 15. With no Player,
        // the bonus is 0.
        get => _maxAmmo + (int)(Player?.PlayerStat.MagazineSizeAdditive.Value ?? 0);
        set
        {
            _maxAmmo = value;
            // Shrinking the magazine clamps the current ammo, so 20 rounds with a new max of 15
            // becomes 15.
            CurrentAmmo = Mathf.Clamp(CurrentAmmo, 0, MaxAmmo);
            OnAmmoUpdated?.Invoke(CurrentAmmo, MaxAmmo);
        }
    }

    protected BulletType BulletType => ProjectileWeaponData!.BulletType;


    public virtual bool CanReload => CoolTime >= 1f;


    public new event Action<AmmoType>? OnAmmoTypeChanged;
    public event Action<int>? OnAmmoAdded;
    public event Action<int, int>? OnAmmoUpdated;

    public AmmoType AmmoType
    {
        get => _ammoType;
        set
        {
            _ammoType = value;
            OnAmmoTypeChanged?.Invoke(_ammoType);
        }
    }

    public override void Equip()
    {
        base.Equip();
        PlayerAttack.ShotTransformOffset = ProjectileWeaponData!.ShotPos;
        PlayerAttack.shellTransform.localPosition = ProjectileWeaponData.ShellPos;
        Player.Watching.LookShotPos = true;
        if (Player.isLocalPlayer)
        {
            ControlGuide.AddGuide(Controls.Instance.Player.Reload, "Settings_ControlReload_Keyboard");
        }
    }

    public override void UnEquip()
    {
        base.UnEquip();
        if (!Player) return;
        if (Player.isLocalPlayer)
        {
            ControlGuide.RemoveGuide(Controls.Instance.Player.Reload, "Settings_ControlReload_Keyboard");
        }
    }

    public void UpdateAmmo(int currentAmmo, int maxAmmo)
    {
        _currentAmmo = currentAmmo;
        _maxAmmo = maxAmmo;

        OnAmmoUpdated?.Invoke(_currentAmmo, _maxAmmo);
    }

    public event Action OnReloadEvent;
    public event Action OnUseAllAmmoEvent;
    public event Action OnAttackDirection;
    public event Action<Bullet>? OnBulletCreated;

    public virtual void OnLocalReloadClick()
    {
        if (AmmoType != AmmoType.Normal) return;
        // Reload starts only when the magazine is not full; non-Normal ammo types never reload
        // here.
        if (MaxAmmo > CurrentAmmo) PlayerReload.ReloadAni();
    }

    public override void SetPlayer(Player player)
    {
        base.SetPlayer(player);
        if (player != null)
        {
            PlayerReload = player.GetComponent<PlayerReload>();
            // Ammo is re-clamped and re-broadcast once an owner is known, because the bonus in
            // MaxAmmo depends on the player.
            CurrentAmmo = Mathf.Min(CurrentAmmo, MaxAmmo);
            OnAmmoUpdated?.Invoke(CurrentAmmo, MaxAmmo);
            OnAmmoTypeChanged?.Invoke(AmmoType);
        }
    }
    public virtual void OnReloadStart()
    {
    }

    public virtual void OnReload()
    {
        if (AmmoType != AmmoType.Normal) return;
        OnReloadEvent?.Invoke();
        // OnReloadEvent listeners run before the magazine is refilled, so they still see the old
        // count.
        CurrentAmmo = MaxAmmo;
    }

    protected void ExecuteOnReloadEvent()
    {
        OnReloadEvent?.Invoke();
    }

    public void OnUseAllAmmoEventInvoke()
    {
        OnUseAllAmmoEvent?.Invoke();
    }

    public override void OnAttackStart()
    {
        if (AmmoType == AmmoType.Normal)
        {
            // Normal ammo: an empty magazine blocks the shot. With one round left the shot still
            // fires, and then the use-all event and the reload animation follow. Other ammo types
            // fire without spending.
            if (CurrentAmmo <= 0) return;
            CurrentAmmo--;
            if (CurrentAmmo <= 0)
            {
                Shot();
                OnAttackDirection?.Invoke();
                OnUseAllAmmoEvent?.Invoke();
                PlayerReload.ReloadAni();
                return;
            }
        }
        Shot();
        OnAttackDirection?.Invoke();
    }

    public void AdditionalAttack(float angle)
    {
        Shot(angle);
    }

    protected Vector3 GetAngledShotPos(float angle)
    {
        // Takes the shot point relative to the player centre in the centre's local frame, rotates
        // it back into world space and then about z by angle, swinging the muzzle around the
        // centre.
        var localShootPos = Quaternion.Inverse(Player.Center.rotation) *(PlayerAttack.shotTransform.position-Player.Center.position);
        
        return Quaternion.Euler(0f, 0f, angle) *
            (Player.Center.rotation * localShootPos) + Player.Center.position;
    }

    protected Vector3 GetShotDir(float angle)
    {
        return Quaternion.Euler(0f, 0f, angle) * 
            (PlayerAttack.shotTransform.right * Player.ScaleController.IsFlipped.ToResult(false));
    }

    public virtual void Shot(float angle = 0)
    {
    }

    protected override void Initialize()
    {
        ProjectileWeaponData = CyvaVan.Data.Database.Search<Projectile>(Data.Id);
        SetAmmoInfo();
    }

    protected virtual void SetAmmoInfo()
    {
        AmmoType = ProjectileWeaponData!.AmmoType;
        
        var magazineSize = RankController.RankData.MagazineSize;
        UpdateAmmo(magazineSize,magazineSize);
    }

    public override AttackEventBuilder GetAttackEvent()
    {
        return base.GetAttackEvent().SetDamageType(DamageType.Ranged);
    }

    public void AddAmmo(int amount)
    {
        // OnAmmoAdded fires only for positive amounts on non-Infinite types, but the clamp applies
        // in every case, so a negative amount removes ammo down to 0.
        if (amount > 0 && AmmoType != global::Data.Weapons.AmmoType.Infinite)
            OnAmmoAdded?.Invoke(amount);
        CurrentAmmo = Mathf.Clamp(CurrentAmmo + amount, 0, MaxAmmo);
    }

    protected virtual void BulletCreated(Bullet bullet)
    {
        if(RankController.RankData.AttackableTarget == -1)
            bullet.SetInfinityLife();
        else
        bullet.SetLife(RankController.RankData.AttackableTarget);
        
        bullet.OnCreateBullet();        
        RankController.ApplyRankMaterialToBullet(bullet);
        OnBulletCreated?.Invoke(bullet);
        // requiresAuthority = false lets any client call the command, and the server relays it to
        // every client.
        CmdBulletCreated(bullet.NetworkUuid);
    }

    [Command(requiresAuthority = false)]
    private void CmdBulletCreated(NetworkUuid networkUuid)
    {
        RpcBulletCreated(networkUuid);
    }

    [ClientRpc]
    private void RpcBulletCreated(NetworkUuid networkUuid)
    {
        // The owning client already set this bullet up in BulletCreated, so only the other clients
        // repeat it.
        if (networkUuid.IsOwned) return;

        var bullet = BulletManager.Instance.GetBullet(networkUuid);
        bullet.OnCreateBullet();
        RankController.ApplyRankMaterialToBullet(bullet);
        OnBulletCreated?.Invoke(bullet);
    }

    public virtual void CreateBulletShell()
    {
        if (ProjectileWeaponData!.BulletShellPrefab is not { } bulletShellPrefab) return;
        // The shell's x scale is 1 when the player is watching left and -1 otherwise, which
        // mirrors the ejected shell.
        EffectManager.Instance.CreateEffect(bulletShellPrefab, PlayerAttack.shellTransform.position,
            PlayerAttack.shellTransform.rotation).transform.localScale = new(Player.Watching.IsWatchingLeft ? 1 : -1, 1, 1);
    }

    public virtual bool CheckReload()
    {
        if (AmmoType == AmmoType.Normal && CurrentAmmo <= 0)
        {
            PlayerReload.ReloadAni();
            return true;
        }

        return false;
    }

    public void Dispose()
    {
    }

    public void OnAddDirection(HologramHandController hologramHandController)
    {
    }

    public void OnRemoveDirection(HologramHandController hologramHandController)
    {
    }
}
