/*
 * Coordinates reloading a projectile weapon across local input, an async wait and animation
 * events. Local input passes the reload click to the weapon. ReloadAni starts one ReloadTask at a
 * time, which waits until the weapon can reload, then fires the reload animation and resets the
 * cooldown. Animation events call OnReLoadStart and Reload, and Reload applies the reload and
 * raises OnReloadCompleted. Changing weapon or calling StopReload cancels the wait and clears the
 * guard flag.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.InputSystem;

public class PlayerReload : MonoBehaviour, IPlayerInput
{
    /// <summary>
    /// Recreated by each ReloadAni and linked to destroyCancellationToken, so destroying the
    /// component also ends a pending wait.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource;
    private PlayerConditionController _conditionController;
    private Player _player;
    private PlayerAnimation _playerAnimation;
    /// <summary>
    /// True while a ReloadTask is pending; it blocks overlapping starts.
    /// </summary>
    private bool _reloadingTask;
    private WeaponHandler _weaponHandler;
    public event Action OnReloadCompleted;

    private void Awake()
    {
        _conditionController = GetComponent<PlayerConditionController>();
        _player = GetComponent<Player>();
        _weaponHandler = GetComponent<WeaponHandler>();
        _playerAnimation = GetComponent<PlayerAnimation>();

        _weaponHandler.OnWeaponChanged += OnWeaponChanged;
    }

    public void OnInput(InputAction.CallbackContext context)
    {
        if (context.performed) 
            OnReloadButtonDown();
    }

    private void OnWeaponChanged(NetworkWeapon obj)
    {
        _cancellationTokenSource?.Cancel();
        _reloadingTask = false;
    }

    /// <summary>
    /// Runs for owned or AI players only, when conditions allow reloading and the current weapon is
    /// a ProjectileWeapon.
    /// </summary>
    public void ReloadAni()
    {
        if (!_player.isOwned && !_player.IsAI) return;
        if (!_conditionController.CanReload) return;
        if (_reloadingTask) return;
        if (_weaponHandler.CurrentWeapon is not ProjectileWeapon weapon) return;

        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

        _reloadingTask = true;
        ReloadTask(weapon, _cancellationTokenSource.Token).Forget();
    }

    /// <summary>
    /// A cancelled wait throws, so the flag is never cleared here; the cancelling callers clear it
    /// themselves.
    /// </summary>
    private async UniTask ReloadTask(ProjectileWeapon weapon, CancellationToken token)
    {
        await UniTask.WaitUntil(() => weapon.CanReload, PlayerLoopTiming.Update, token);

        _playerAnimation.ReloadTrigger();
        // The cooldown is reset on the weapon current at that moment, not on the captured one.
        _weaponHandler.CurrentWeapon.ResetCoolTime();

        _reloadingTask = false;
    }

    /// <summary>
    ///     로컬 입력
    /// </summary>
    public void OnReloadButtonDown()
    {
        if (!_conditionController.CanReload) return;
        if (_weaponHandler.CurrentWeapon is not ProjectileWeapon weapon) return;

        // Ends attacking before the reload click goes to the weapon.
        _player.Attack.IsAttack = false;
        weapon.OnLocalReloadClick();
    }

    /// <summary>
    ///     애니메이션 이벤트
    /// </summary>
    public void Reload()
    {
        if (_weaponHandler.CurrentWeapon is not ProjectileWeapon weapon) return;
        weapon.OnReload();

        _playerAnimation.ResetAttackTrigger();
        OnReloadCompleted?.Invoke();
    }

    /// <summary>
    /// Also cancels a pending wait and clears the guard, so ReloadAni can start again.
    /// </summary>
    public void StopReload()
    {
        _playerAnimation.StopReloadTrigger();
        _reloadingTask = false;
        _cancellationTokenSource?.Cancel();
    }

    public void OnReLoadStart()
    {
        if (_weaponHandler.CurrentWeapon is ProjectileWeapon projectileWeapon) projectileWeapon.OnReloadStart();
    }
}
