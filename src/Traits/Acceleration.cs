/*
 * Adds an additive attack-speed bonus on each melee attack, up to MaxValue stacks, and shows an
 * effect whose tier follows the stack count. The server owns the stat modifier and the activation
 * events, while every peer tracks the count and the effect locally. Each attack restarts a decay
 * task that, after a pause, removes stacks one at a time. Changing weapons clears all stacks at
 * once.
 */
using Cysharp.Threading.Tasks;
using CyvaVan.Util;
using Mirror;
using System;
using System.Linq;
using Data.Weapons;
using System.Threading;
using Traits;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Traits
{
public class Acceleration : Trait
{
    private int _count;
    private StatModifierAdditive _statModifierAdditive;
    private CancellationTokenSource _cancellationSource;
    /// <summary>
    /// Three effect tiers; UpdateEffect picks one by which third of MaxValue the count falls in.
    /// </summary>
    private readonly LazyAddressable<GameObject> _accelerationEffect1 = new("AccelerationEffectLv1");
    private readonly LazyAddressable<GameObject> _accelerationEffect2 = new("AccelerationEffectLv2");
    private readonly LazyAddressable<GameObject> _accelerationEffect3 = new("AccelerationEffectLv3");
    private LazyAddressable<GameObject> _effectPath;
    private Effect _effect;

    private float Amount => Data.Params[0];
    private float MaxValue => Data.Params[1];
    private float ResetTime => Data.Params[2];

    protected override void OnRpcApply()
    {
        Player.WeaponHandler.OnWeaponChanged += OnWeaponChanged;
        Player.Attack.OnAttack += OnAttack;
        
        if (NetworkServer.active)
        {
            // Starts at 0 and is rewritten as Amount times the stack count whenever the count
            // changes.
            _statModifierAdditive = new StatModifierAdditive(this, 0, StatOrderType.Global);
            Player.Stat.AttackSpeed.AddStatModifier(_statModifierAdditive);
        }
    }

    private void OnAttack()
    {
        // Returns only when the current weapon's data exists and is not melee. With no weapon or
        // no data the comparison is not false, so the attack still counts.
        if (Player.WeaponHandler.CurrentWeapon?.Data?.Type.HasFlagNonAlloc(WeaponType.Melee) == false) return;
        
        _count = Mathf.Min(_count + 1, (int)MaxValue);

        UpdateEffect();

        if (NetworkServer.active)
        {
            _statModifierAdditive.Value = Amount * _count;
            Player.Stat.AttackSpeed.Refresh();
        
            this.TriggerActivateTraitServer(true);   
        }
        
        // Cancelling the previous source restarts the decay, so stacks only start to fall after a
        // full quiet period.
        _cancellationSource?.Cancel();
        _cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        ResetCount(_cancellationSource).Forget();
    }
   

    private async UniTask ResetCount(CancellationTokenSource cancellationSource)
    {
        // The wait is ResetTime plus one attack interval: ResetTime 2 at attack speed 4 waits 2.25
        // seconds.
        await UniTask.Delay(TimeSpan.FromSeconds(ResetTime + 1 / Player.Stat.AttackSpeed.Value),
            cancellationToken: cancellationSource.Token);

        var maxCount = _count;
        while (_count > 0 && !cancellationSource.Token.IsCancellationRequested)
        {
            // Each step waits half the remaining fraction in seconds. With 4 stacks the waits are
            // 0.5, 0.375, 0.25 and 0.125, so the decay speeds up as it nears zero.
            await UniTask.Delay(TimeSpan.FromSeconds((float)_count / maxCount / 2), cancellationToken: cancellationSource.Token);
            _count--;
            UpdateEffect();

            if (NetworkServer.active)
            {
                if (_count <= 0)
                    this.TriggerDeactivateTraitServer();
                _statModifierAdditive.Value = Amount * _count;
                Player.Stat.AttackSpeed.Refresh();
            }
        }
    }

    private void OnWeaponChanged(NetworkWeapon obj)
    {
        _count = 0;
        UpdateEffect();

        if (NetworkServer.active)
        {
            _statModifierAdditive.Value = Amount * _count;
            Player.Stat.AttackSpeed.Refresh();
        }
    }

    private void UpdateEffect()
    {
        if (_count <= 0)
        {
            _effect?.StopAndRelease();
            _effect = null;
            return;
        }

        var path = _effectPath != null ? _effectPath.Path : "";

        // With MaxValue 9, counts 1 and 2 use tier 1, counts 3 to 5 use tier 2, and counts 6 to 9
        // use tier 3.
        if (_count < MaxValue / 3)
        {
            _effectPath = _accelerationEffect1;
        }
        else if (_count < (MaxValue / 3) * 2)
        {
            _effectPath = _accelerationEffect2;
        }
        else
        {
            _effectPath = _accelerationEffect3;
        }

        // The effect is recreated only when the tier changes or no effect exists, so staying
        // within one tier keeps the running effect.
        if (_effect == null || _effectPath.Path != path)
        {

            _effect?.StopAndRelease();
            _effect = NetworkSingleton<EffectManager>.Instance.CreateEffect(
                _effectPath.Value,
                Player.Center.position,
                Quaternion.identity,
                default,
                -1f,
                null);

            _effect.SetTarget(Player.Center, setRotation: false);
        }
    }

    protected override void OnRpcRemove()
    {
        Player.WeaponHandler.OnWeaponChanged -= OnWeaponChanged;
        Player.Attack.OnAttack -= OnAttack;
        
        _effect?.StopAndRelease();
        _effect = null;

        _cancellationSource?.Cancel();
        
        if (NetworkServer.active)
        {
            Player.Stat.AttackSpeed.RemoveStatModifier(_statModifierAdditive);
        }
    }
}
}
