using Mirror;
using UnityEngine;

/// <summary>
/// The timer and screen-edge banner shared by every player while one player makes a choice for the
/// team. The server calls Show and Hide; every client shows the same countdown and banner.
/// </summary>
public class SharedUIHelper : NetworkSingleton<SharedUIHelper>
{
    [SerializeField] private UITimeLimiter uiTimeLimiter;
    [SerializeField] private SnakeEdgeUI useNameEdgeUI;
    [SerializeField] private SnakeEdgeUI kingIsSelectingEdgeUI;
    private SnakeEdgeUI _shownEdgeUI;

    public UITimeLimiter UITimeLimiter => uiTimeLimiter;

    [Server]
    public void Show(Player player, float timeLimit, SharedEdgeUIType edgeUIType)
    {
        RpcShow(player, timeLimit, edgeUIType);
    }

    [Server]
    public void Hide()
    {
        RpcHide();
    }

    [ClientRpc]
    private void RpcShow(Player player, float timeLimit, SharedEdgeUIType edgeUIType)
    {
        uiTimeLimiter.Show(timeLimit);
        _shownEdgeUI?.Hide();
        _shownEdgeUI = edgeUIType switch
        {
            SharedEdgeUIType.UseNameUI => useNameEdgeUI,
            SharedEdgeUIType.KingIsSelecting => kingIsSelectingEdgeUI,
            _ => null
        };
        if (_shownEdgeUI != null && player != null)
        {
            _shownEdgeUI.Show(player);
        }
    }

    [ClientRpc]
    private void RpcHide()
    {
        uiTimeLimiter.Hide();
        _shownEdgeUI?.Hide();
        _shownEdgeUI = null;
    }
}
