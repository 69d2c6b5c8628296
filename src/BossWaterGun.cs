/*
 * Connects a plug-in water gun to the boss fight. When the gun's plug is detected, it checks
 * whether the socket on the far end has a behaviour that is switched on. If so, it finds the boss
 * entity by id, registers itself and that socket on a BatteryBoss, lights the map's UV light on
 * clients and sends the boss groggy. If not, it unplugs the socket. Unplugging on the server
 * cancels the run and turns the light off again. Update keeps the plug's rope anchor on this
 * object's wire start.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using ZLinq;

public class BossWaterGun : IPlugBehaviour
{
    private CancellationTokenSource _cancellationTokenSource;
    private BatteryManBossMap _bossMapUVLight;
    private Vector3 _lastPosition;

    /// <summary>
    /// Looks the map up lazily and caches it. Until a map exists, every access searches the scene
    /// again.
    /// </summary>
    private BatteryManBossMap BossMapLight
    {
        get
        {
            if (_bossMapUVLight == null)
            {
                _bossMapUVLight = FindAnyObjectByType<BatteryManBossMap>();
            }
            return _bossMapUVLight;
        }
    }

    public override void OnDetected()
    {
        base.OnDetected();
        if (Plug == null)
        {
            return;
        }
        // A socket whose behaviours are all off, or whose list is empty, counts as not working and
        // gets unplugged below.
        if (Plug.TargetConsentOrPlugIsWork())
        {
            Entity bossEntity = MonoSingleton<EntityManager>.Instance.Entities.FirstOrDefault(entity => entity.Data.Id == "Entity_BatteryMan_181");
            if (bossEntity == null)
            {
                return;
            }
            BossBase bossBase = bossEntity.GetComponent<BossBase>();
            UseBatteryAsync(bossBase).Forget();
        }
        else
        {
            Plug.TargetConsentPlugItem?.PlugOut();
        }
    }

    private async UniTask UseBatteryAsync(BossBase bossBase)
    {
        if (bossBase == null)
        {
            return;
        }
        // The boss gets references to this gun and the socket before the pause check, so a paused
        // boss still has them.
        if (bossBase is BatteryBoss batteryBoss)
        {
            batteryBoss.BossWaterGun = this;
            batteryBoss.TargetConsent = Plug?.TargetConsentPlugItem;
        }
        if (bossBase.PauseBoss)
        {
            return;
        }

        // Replaces the token source that RpcPlugOut later cancels.
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource = new CancellationTokenSource();
        RpcTurnOn();
        await bossBase.GoGroggy();
    }

    public void DetectPlugOut()
    {
        Plug?.TargetConsentPlugItem?.PlugOut();
    }

    [ClientRpc]
    private void RpcTurnOn()
    {
        BossMapLight?.TurnOnUVLight();
    }

    [ClientRpc]
    private void RpcTurnOff()
    {
        BossMapLight?.TurnOffUVLight();
    }

    private void RpcPlugOut()
    {
        _cancellationTokenSource?.Cancel();
        RpcTurnOff();
    }

    [ServerCallback]
    public override void OnPlugOut()
    {
        // Returns early unless a server is running, so only the server turns the light off.
        if (!NetworkServer.active)
        {
            return;
        }
        base.OnPlugOut();
        RpcPlugOut();
    }

    private void Update()
    {
        if (_lastPosition != _wireStartTransform.position && Plug != null)
        {
            Plug.ChangeStartPos(_wireStartTransform.position);
            _lastPosition = _wireStartTransform.position;
        }
    }
}
