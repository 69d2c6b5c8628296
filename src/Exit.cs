/*
 * Turns a floor area into a room exit, driven from the server. A grounded player who walks into
 * the inner radius is asked through a modal whether to leave. The king sees it where the server
 * runs, and other players get it through a TargetRpc. Confirming plays this exit's first timeline,
 * then the client stops and loads the menu. Refusing throws the player back out. A non-king player
 * that the king has picked up or kicked is tracked in _movedPlayers; if it lands near the centre
 * or a sub check point, it plays the second timeline and leaves with no modal, while loose items
 * landing near the exit are pushed aside.
 */
using System.Collections.Generic;
using DG.Tweening;
using CyvaVan.Util;
using Mirror;
using UnityEngine;

public class Exit : LocalDirect
{
    [SerializeField]
    private Transform _center;

    [SerializeField]
    private Transform _goGoPoint;

    /// <summary>
    /// 地板傾斜角度
    /// </summary>
    [SerializeField]
    private float _floorAngle = 45;

    /// <summary>
    /// 感應範圍
    /// </summary>
    [SerializeField]
    private float _closeEnoughDistance = 0.5f;

    /// <summary>
    /// Radius used for players landing after a carry or kick, around the centre and each sub check
    /// point; 1.2 times it is the zone items are pushed out of.
    /// </summary>
    [SerializeField]
    private float _closeThrowEnoughDistance = 0.5f;

    /// <summary>
    /// Extra landing centres for thrown players, tested only when the main centre misses.
    /// </summary>
    [SerializeField]
    private List<Transform> _subCheckPoints;

    [SerializeField]
    private GameObject _maskGameObject;

    /// <summary>
    /// Seconds the player controller takes to tween to _goGoPoint in ProductionFunc.
    /// </summary>
    private const float JumpTime = 0.7f;

    /// <summary>
    /// Non-king players last picked up or kicked by the king; being in here picks the landing path
    /// over the walk-in path and keeps Update from asking them.
    /// </summary>
    private HashSet<Player> _movedPlayers = new HashSet<Player>();
    /// <summary>
    /// Players already asked to leave; keeps Update from asking again each frame until CmdThrow or
    /// InitPlayer removes them.
    /// </summary>
    private HashSet<Player> _checkingPlayers = new HashSet<Player>();
    /// <summary>
    /// Squash factor for the elliptical range, the cosine of the floor angle; 45 degrees gives
    /// about 0.707.
    /// </summary>
    private float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));

    public override bool Weaved()
    {
        return true;
    }

    /// <summary>
    /// Draws both radii around the centre and the throw radius around each sub check point,
    /// flattened by YRatio to match IsCloseEnough.
    /// </summary>
    private void OnDrawGizmos()
    {
        GizmosExtensions.DrawWireArc2(_center.position, new Vector3(1, 0, 0), 360, _closeEnoughDistance, 20, YRatio);
        GizmosExtensions.DrawWireArc2(_center.position, new Vector3(1, 0, 0), 360, _closeThrowEnoughDistance, 20, YRatio);
        foreach(var point in _subCheckPoints)
        {
            GizmosExtensions.DrawWireArc2(point.position, new Vector3(1, 0, 0), 360, _closeThrowEnoughDistance, 20, YRatio);
        }
    }

    private void Awake()
    {
        // Subscriptions and tracking happen only on the server, so clients never fill either set.
        if (NetworkServer.active)
        {
            _movedPlayers.Clear();
            foreach (var player in PlayerManager.Players)
            {
                InitPlayer(player.Player);
            }
            PlayerManager.OnPlayerAdded += OnPlayerAdded;
            PlayerManager.OnPlayerRemoved += OnPlayerRemoved;
        }
    }

    private void OnPlayerRemoved(int id, int _)
    {
        if (!NetworkServer.active)
            return;

        // Removes at most one entry, the leaving id or a destroyed player, and breaks at once
        // because removing while enumerating a HashSet would throw on the next step.
        foreach(var player in _checkingPlayers)
        {
            if (player == null || player.Id == id)
            {
                _checkingPlayers.Remove(player);
                break;
            }
        }

        foreach(var player in _movedPlayers)
        {
            if (player == null || player.Id == id)
            {
                _movedPlayers.Remove(player);
                break;
            }
        }
    }

    private void OnPlayerAdded(PlayerObjectController player)
    {
        InitPlayer(player.Player);
    }

    /// <summary>
    /// Unsubscribes on every side, including where Awake did not subscribe; removing a handler that
    /// was never added does nothing.
    /// </summary>
    private void OnDestroy()
    {
        PlayerManager.OnPlayerAdded -= OnPlayerAdded;
        PlayerManager.OnPlayerRemoved -= OnPlayerRemoved;
        foreach (var player in PlayerManager.Players)
        {
            if (player)
            {
                UnInitPlayer(player.Player);
            }
        }
    }

    /// <summary>
    /// Kings feed _movedPlayers through pickup and kick events, and everyone else reports landings;
    /// clearing both sets lets a re-added player start fresh.
    /// </summary>
    private void InitPlayer(Player player)
    {
        if (player.IsKing)
        {
            player.ItemHolder.OnPickupEvent += OnDaddyPickup;
            player.Kick.OnKickEntity += OnDaddyKickEntity;
        }
        else
        {
            player.Item.OnGroundedEvent += OnPlayerGrounded;
        }

        if (_checkingPlayers.Contains(player))
        {
            _checkingPlayers.Remove(player);
        }
        if (_movedPlayers.Contains(player))
        {
            _movedPlayers.Remove(player);
        }
    }

    private void UnInitPlayer(Player player)
    {
        if (player.IsKing)
        {
            player.ItemHolder.OnPickupEvent -= OnDaddyPickup;
            player.Kick.OnKickEntity -= OnDaddyKickEntity;
        }
        else
        {
            player.Item.OnGroundedEvent -= OnPlayerGrounded;
        }
    }

    private void OnPlayerGrounded(object sender, ItemEventArgs e)
    {
        if (e.Item.isPlayerItem)
        {
            var player = e.Item.GetComponent<Player>();
            if (player && !player.IsKing && _movedPlayers.Contains(player))
            {
                // Tries the centre first and then each sub check point, stopping at the first hit.
                var offset = _center.position - player.transform.position;
                bool isCloseEnough = IsCloseEnough(offset, _closeThrowEnoughDistance);
                if (!isCloseEnough)
                {
                    foreach (var pos in _subCheckPoints)
                    {
                        var subOffset = pos.position - player.transform.position;
                        if (IsCloseEnough(subOffset, _closeThrowEnoughDistance))
                        {
                            isCloseEnough = true;
                            break;
                        }
                    }
                }
                if (isCloseEnough)
                {
                    // Plays timeline index 1, and once it stops the player's client leaves without
                    // a modal; the early return keeps the player in _movedPlayers so Update does
                    // not ask it as well.
                    Play(player, () =>
                    {
                        TargetExitRoom(player.connectionToClient, player, false);
                    }, 1);
                    return;
                }
            }
            // A landing outside every zone ends the carry, so the next walk-in goes through the
            // modal path.
            if (_movedPlayers.Contains(player))
            {
                _movedPlayers.Remove(player);
            }
        }
    }

    private void OnDaddyKickEntity(AttackEvent attackEvent)
    {
        // The target is cast, so kicks on anything other than a non-king player are ignored.
        Player player = attackEvent.target as Player;
        if (player is not null && !player.IsKing)
        {
            _movedPlayers.Add(player);
        }
    }

    private void OnDaddyPickup(object sender, ItemEventArgs e)
    {
        if (e.Item.isPlayerItem)
        {
            var player = e.Item.GetComponent<Player>();
            if (player && !player.IsKing)
            {
                _movedPlayers.Add(player);
            }
        }
    }

    /// <summary>
    /// Elliptical check: y is stretched by 1/YRatio before measuring. With dist 0.5 and a 45 degree
    /// floor, offset (0, 0.3) becomes about 0.42 and passes, while (0, 0.4) becomes about 0.57 and
    /// fails.
    /// </summary>
    protected bool IsCloseEnough(Vector3 offset, float dist)
    {
        offset.y /= YRatio;
        return offset.magnitude < dist;
    }

    private void Update()
    {
        if (!NetworkServer.active)
            return;

        foreach (var uniqueObjectPlayer in PlayerManager.Players)
        {
            if (uniqueObjectPlayer && uniqueObjectPlayer.Player)
            {
                var player = uniqueObjectPlayer.Player;
                // Only grounded players that are neither carried nor already asked qualify; adding
                // to _checkingPlayers first stops the next frame from asking again.
                if (player.Item.IsGrounded && !_movedPlayers.Contains(player) && !_checkingPlayers.Contains(player) && IsCloseEnough(_center.position - uniqueObjectPlayer.transform.position, _closeEnoughDistance))
                {
                    _checkingPlayers.Add(player);
                    if (player.IsKing)
                    {
                        // The king is handled here on the server, with no RPC.
                        ExitRoom(player, true);
                    }
                    else
                    {
                        TargetExitRoom(uniqueObjectPlayer.connectionToClient, player, true);
                    }
                }
            }
        }
        foreach (var item in ItemManager.Items)
        {
            if (item)
            {
                var offset = item.transform.position - _center.position;
                // Items use 1.2 times the throw radius; a grounded one inside is thrown that far
                // out on both x and y, so radius 0.5 sends it to the centre plus (0.6, 0.6), which
                // lies outside the zone.
                if (item is not null && !item.isPlayerItem && item.IsGrounded && IsCloseEnough(offset, _closeThrowEnoughDistance * 1.2f))
                {
                    item.ThrowToPoint((Vector2)_center.position + Vector2.one * (_closeThrowEnoughDistance * 1.2f), 0.4f, 10);
                }
            }
        }
    }

    [TargetRpc]
    private void TargetExitRoom(NetworkConnectionToClient target, Player player, bool modal)
    {
        ExitRoom(player, modal);
    }

    /// <summary>
    /// Modal true asks first through ExitOnServer; false leaves at once.
    /// </summary>
    private void ExitRoom(Player player, bool modal)
    {
        if (!player)
            return;
        // Marks the coming disconnect as a normal one before either path leaves.
        CustomNetworkManager.SetDisconnectNormally();

        if (modal)
        {
            ExitOnServer(player);
        }
        else
        {
            NetworkManager.singleton.StopClient();
            SceneLoader.LoadScene("NewMenu", true);
        }

    }

    public override void ProductionFunc(LocalDirecter localDirecter, int index)
    {
        // Timeline hook: tweens the directer's player controller, and with it the player that
        // FixPlayer parented there, to _goGoPoint.
        localDirecter.GetPlayerController.DOMove(_goGoPoint.position, JumpTime).SetEase(Ease.OutSine);
    }

    public override void ProductionFunc2(LocalDirecter localDirecter)
    {
        _maskGameObject.SetActive(true);
    }

    private void ExitOnServer(Player player)
    {
        // Confirm sends CmdPlay and cancel sends CmdThrow, both as commands to the server.
        ModalManager.ShowModal(player.IsKing ? "UI_KingLeave":"UI_ClientLeave", () =>
        {
            CmdPlay(player);
        }, () =>
        {
            CmdThrow(player);
        });
    }

    [Command(requiresAuthority = false)]
    private void CmdThrow(Player player, NetworkConnectionToClient sender = null)
    {
        // requiresAuthority is off, so the sender is compared with the player's owner to ignore
        // requests about someone else's player.
        if (player.connectionToClient != sender)
            return;
        // Direction runs from this exit to the player, normalised and doubled; a player at (3,0)
        // with the exit at (1,0) gets (2,0).
        var awayFromExit = player.transform.position - transform.position;
        awayFromExit.Normalize();
        // Marking the player airborne means Update will not qualify it again until it lands, even
        // after it leaves _checkingPlayers.
        player.Item.IsGrounded = false;
        player.ItemHolder.OnThrow(player.Item, awayFromExit * 2);
        player.Item.ThrowTo(awayFromExit * 2);
        if (_checkingPlayers.Contains(player))
        {
            _checkingPlayers.Remove(player);
        }
    }

    [Command(requiresAuthority = false)]
    private void CmdPlay(Player player, NetworkConnectionToClient sender = null)
    {
        if (player.connectionToClient != sender)
            return;
        // Plays timeline index 0, then sends the owning client back to the menu.
        Play(player, () =>
        {
            RealExitRoom(player.connectionToClient);
        });
    }

    [TargetRpc]
    private void RealExitRoom(NetworkConnectionToClient target)
    {
        NetworkManager.singleton.StopHost();
        NetworkManager.singleton.StopClient();
        SceneLoader.LoadScene("NewMenu", true);
    }
}
