/*
 * Networked switch item whose hits toggle PlayerManager.IsBotMode. On the server, it starts an
 * optional cooldown loop and shows the current state. Each client asks the server to re-broadcast
 * the state when it starts. Each hit counts as one damage. When Data.IsDelay is set, later hits
 * are ignored until the loop has counted TickDelay seconds.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

public class DamagedTriggerAIItem : DamagedItemEvent
{
    [SerializeField] private UpdatableText _text;
    [SerializeField] private GameObject _electricty;
    [SerializeField] private GameObject _eye;

    private bool _canDamage = true;
    private CancellationTokenSource _cancellationTokenSource;
    private float _timer;

    public override void OnStartServer()
    {
        base.OnStartServer();
        UpdateText(PlayerManager.IsBotMode);
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        UpdateAsync().Forget();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        // Clients that join late ask the server for the current mode. requiresAuthority is false,
        // so any client may send this.
        CmdSyncUpdateText();
    }

    [Command(requiresAuthority = false)]
    private void CmdSyncUpdateText()
    {
        RpcUpdateText(PlayerManager.IsBotMode);
    }

    protected override void TakeDamagePreProcessor(AttackEvent evt)
    {
        // Damage is forced to one before the cooldown check. Blocked hits keep that value but skip
        // all base handling.
        evt.damage = 1;
        if (!_canDamage)
        {
            return;
        }
        
        base.TakeDamagePreProcessor(evt);
        if (!PlayerManager.IsExist)
        {
            return;
        }
        
        if (Data.IsDelay)
        {
            _canDamage = false;
            _timer = 0;
        }
        
        // Each accepted hit flips the mode. Only the server broadcasts the new state to the
        // clients.
        PlayerManager.IsBotMode = !PlayerManager.IsBotMode;
        if (isServer)
        {
            RpcUpdateText(PlayerManager.IsBotMode);
        }
    }
    
    [ClientRpc]
    private void RpcUpdateText(bool isBotMode)
    {
        UpdateText(isBotMode);
    }
    
    private void UpdateText(bool isBotMode)
    {
        _electricty.SetActive(isBotMode);
        _eye.SetActive(isBotMode);
        // The electricity and eye objects are shown only in bot mode, and the label reads ON in
        // green or OFF in red.
        _text.UpdateText(isBotMode ? "<color=green>ON</color>" : "<color=red>OFF</color>");
    }

    private async UniTask UpdateAsync()
    {
        // The loop is started only from OnStartServer and only runs when IsDelay is set. Each
        // frame it adds deltaTime, re-enabling hits TickDelay seconds after the last toggle, for
        // example 2 s for a TickDelay of 2.
        if (Data.IsDelay)
        {
            while (!_cancellationTokenSource.IsCancellationRequested)
            {
                _timer += Time.deltaTime;
                if (_timer >= Data.TickDelay)
                {
                    _canDamage = true;
                }

                await UniTask.Yield(cancellationToken: _cancellationTokenSource.Token);
            }
        }
    }
}
