using System;
using Data.Weapons;

/// <summary>
/// 탄약 표시와 관리가 필요한 수제 무기들이 구현하는 인터페이스
/// </summary>
public interface IAmmoWeapon : IDisposable
{
    /// <summary>
    /// The two ints are the current and maximum ammo.
    /// </summary>
    event Action<int, int> OnAmmoUpdated;
    event Action<AmmoType> OnAmmoTypeChanged;
    /// <summary>
    /// Implementations are disposable, so event handlers can be released on dispose.
    /// </summary>
    int CurrentAmmo { get; set; }
    int MaxAmmo { get; set; }
    AmmoType AmmoType { get; set; }
    void UpdateAmmo(int currentAmmo, int maxAmmo);
}
