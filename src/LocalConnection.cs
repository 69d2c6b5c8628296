using Mirror;
using UnityEngine;

/// <summary>
/// Switches the network manager between its online transport and a local one, so the tutorial
/// hosts a room on this machine only; RevertTransport goes back to online play.
/// </summary>
public class LocalConnection : MonoSingleton<LocalConnection>
{
    [SerializeField] private Transport onlineTransport;
    [SerializeField] private Transport localTransport;

    private string _onlineAddress;

    private bool _isLocal;

    public void SetupLocalTransport()
    {
        if (_isLocal) return;
        _isLocal = true;
        _onlineAddress = NetworkManager.singleton.networkAddress;
        NetworkManager.singleton.networkAddress = "localhost";
        SetTransport(true);
    }

    public void RevertTransport()
    {
        if (!_isLocal) return;
        _isLocal = false;
        NetworkManager.singleton.networkAddress = _onlineAddress;
        SetTransport(false);
    }

    private void SetTransport(bool isLocal)
    {
        var transport = isLocal ? localTransport : onlineTransport;
        if (transport) NetworkManager.singleton.transport = transport;
    }
}
