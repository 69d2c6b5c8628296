/*
 * The command side runs a loop that heals HealAmount every _duration seconds while health is below
 * maximum. The client side watches health changes to show a persistent effect, attached to the
 * player's center, while health is below maximum. It also sets _duration, which the loop reads at
 * each wait. _cts is linked to the trait token and cancelled in OnCmdRemove, which ends the loop.
 */
using UnityEngine;
using System.Threading;
using Cysharp.Threading.Tasks;
using CyvaVan.Util;

namespace Traits;

public class HealingFactor2 : Trait
{
    private readonly LazyAddressable<GameObject> _healingFactorEffect = new("HealingFactorEffect");

    private float _duration;
    private Effect _effect;
    private CancellationTokenSource _cts;
    /// <summary>
    /// Tracks whether the effect is shown, so health changes start or stop it only on a transition.
    /// </summary>
    private bool _isHealing;
    
    public float HealAmount => Data.Params[0];
    public float Duration => Data.Params[1];

    protected override void OnCmdApply()
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(TraitCancellationToken);
        HealLoopAsync().Forget();
    }

    protected override void OnRpcApply()
    {
        Player.OnClientHealthChanged += OnClientHealthChanged;
        _duration = Duration;
    }

    private void OnClientHealthChanged(float _)
    {
        if (Player.Health >= Player.Stat.MaxHealth.Value)
        {
            if(!_isHealing)
                return;

            _isHealing = false;
            _effect?.StopAndRelease();
            _effect = null;
            this.TriggerDeactivateTrait();
        }
        else if (_effect == null)
        {
            if(_isHealing)
                return;

            _isHealing = true;
            _effect = NetworkSingleton<EffectManager>.Instance.CreateEffect(
                _healingFactorEffect.Value,
                Player.CenterPos,
                Quaternion.identity,
                default(Color),
                -1,
                Player.Center.gameObject);

            this.TriggerActivateTrait(true);
        }

        // Below 30% of max health, the interval drops to a tenth: with Duration 5, health at 20 of
        // 100 waits 0.5 seconds, while 50 of 100 waits 5.
        if (Player.Health < (Player.Stat.MaxHealth.Value * 0.3f))
        {
            _duration = Duration * 0.1f;
            return;
        }
        
        _duration = Duration;
    }

    private async UniTask HealLoopAsync()
    {
        while (!TraitCancellationToken.IsCancellationRequested)
        {
            // _duration is read as each wait starts, so a change takes effect from the next wait.
            await UniTask.Delay(System.TimeSpan.FromSeconds(_duration), cancellationToken: _cts.Token);

            if (Player.Health < Player.Stat.MaxHealth.Value)
            {
                TakeHealExtension.TakeHeal(Player, new HealEvent(Player, HealAmount, HealEventTypes.DefaultHeal, true, true, true));
            }
        }
    }

    protected override void OnCmdRemove()
    {
        _cts.Cancel();
        _effect?.StopAndRelease();
    }

    protected override void OnRpcRemove()
    {
        Player.OnClientHealthChanged -= OnClientHealthChanged;
        _effect?.StopAndRelease();
        _effect = null;
        _isHealing = false;
    }
}
