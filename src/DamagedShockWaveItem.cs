/*
 * Replaces the break behaviour with one delayed shock wave. It does not call the base OnDestroyed,
 * so BreakHandle and OnBreakEvent are not notified.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;

public class DamagedShockWaveItem : DamagedItemEvent
{
    [SerializeField] private ShockWaveHandle shockWaveHandle;
    private bool _isShockWave;

    protected override void OnDestroyed(AttackEvent atkEvent)
    {
        ShockWaveAsync(atkEvent).Forget();
    }

    private async UniTask ShockWaveAsync(AttackEvent atkEvent)
    {
        // Allows one shock wave per spawn. OnSpawned clears the flag.
        if (_isShockWave)
        {
            return;
        }

        _isShockWave = true;
        // Waits 0.1 s. The wait is cancelled if the object is destroyed, and then no shock wave is
        // sent.
        await UniTask.WaitForSeconds(0.1f, cancellationToken: destroyCancellationToken);
        // An attacker-less break is credited to the entity that last held the item.
        if (atkEvent.attacker == null && Item != null && Item.PrevHolder != null)
        {
            atkEvent.attacker = Item.PrevHolder.CurrentEntity;
        }

        shockWaveHandle.CmdShockWave(atkEvent.attacker);
    }

    public override void OnSpawned()
    {
        base.OnSpawned();
        _isShockWave = false;
    }
}
