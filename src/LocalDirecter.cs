/*
 * Pooled networked timeline player that locks a player into a cutscene. Play, a ClientRpc, sets
 * the asset and position on every client, then PDBind pins the player to _playerController and
 * binds the Player and PlayerItem tracks. On the server the director's stop event triggers the
 * UnBindPlayer RPC, which frees the player everywhere and fires OnStoppedEvent once before
 * clearing it. ProductionFunc and ProductionFunc2 forward to the current LocalDirect only while
 * one is set.
 */
using Cysharp.Threading.Tasks;
using Mirror;
using System;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

public class LocalDirecter : NetworkBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    /// <summary>
    /// Chooses how FixPlayer places the player against _playerController.
    /// </summary>
    public enum BindType
    {
        Zero,
        EveryDirection,
        OnlyX,
        OnlyY
    }

    [HideInInspector]
    public PlayableDirector PlayableDirector;

    [SerializeField]
    private Transform _playerController;

    public Transform GetPlayerController => _playerController;

    /// <summary>
    /// Set by Play and cleared when the director stops, so hook calls after that do nothing.
    /// </summary>
    private LocalDirect _currentLocalDirect;

    /// <summary>
    /// True from PDBind until UnBindPlayer; Play freezes the player only while it is false.
    /// </summary>
    public bool IsPlaying;

    private Player _currentPlayer;

    /// <summary>
    /// Cleared after each firing, so a reused instance never runs an earlier caller's callback.
    /// </summary>
    public event Action OnStoppedEvent;

    /// <summary>
    /// Set in OnStartClient and reset in OnSpawned; LocalDirect waits on it before calling Play.
    /// </summary>
    public bool IsStartClient;

    protected void Awake()
    {
        PlayableDirector = GetComponent<PlayableDirector>();
    }

    public void ProductionFunc(int index)
    {
        if (_currentLocalDirect != null)
            _currentLocalDirect.ProductionFunc(this, index);
    }

    public void ProductionFunc2()
    {
        if (_currentLocalDirect != null)
            _currentLocalDirect.ProductionFunc2(this);
    }

    /// <summary>
    /// Only the client whose local player is the current player runs the wipe.
    /// </summary>
    public void WipeIn()
    {
        if (_currentPlayer == null)
            return;

        if (!_currentPlayer.isLocalPlayer)
            return;

        MonoSingleton<CircleWiper>.Instance.WipeIn();
    }

    public void WipeOut()
    {
        if (_currentPlayer == null)
            return;

        if (!_currentPlayer.isLocalPlayer)
            return;

        MonoSingleton<CircleWiper>.Instance.WipeOut();
    }

    [ClientRpc(includeOwner = true)]
    public void Play(LocalDirect localDirect, Player player, bool isChangeParent, int productIndex)
    {
         _currentLocalDirect = localDirect;
        _currentPlayer = player;
        // Freezing and the stop hook happen only on the server; the handler unsubscribes itself so
        // a reused director is not hooked twice.
        if (NetworkServer.active && !IsPlaying)
        player.IsFreeze = true;

        if (NetworkServer.active)
        {
            PlayableDirector.stopped += OnPlayableDirectorStopped;
        }

        // Throws if productIndex falls outside PlayableAssets.
        PlayableDirector.playableAsset = localDirect.PlayableAssets[productIndex];


        // With parenting the directer follows the spawn point; otherwise it is placed there once.
        if (isChangeParent)
        {
            transform.SetParent(localDirect.PlayerSpawnPoint);
            transform.localPosition = Vector3.zero;
        }
        else
        {
            transform.position = localDirect.PlayerSpawnPoint.position;
        }

        PlayableDirector.Play();
        // Binding starts after playback begins and is not awaited.
        PDBind(player, localDirect.BindType).Forget();
    }
    public override void OnStartClient()
    {
        base.OnStartClient();
        IsStartClient = true;
    }

    private void OnPlayableDirectorStopped(PlayableDirector director)
    {
        // Unsubscribes and clears the LocalDirect first, then tells every client to release the
        // player.
        PlayableDirector.stopped -= OnPlayableDirectorStopped;
        _currentLocalDirect = null;
        UnBindPlayer();
    }

    public void UnFixPlayer(Player player)
    {
        if (player == null)
            return;
        // Undoes FixPlayer; movement sync is off while the player is unparented and turned back on
        // after.
        player.State.RemoveStateCondition(PlayerState.Production);
        player.Item.CancelItemTween();
        player.Move.NetworkConnectMove(false);

        if (NetworkServer.active)
            player.IsFreeze = false;

        player.transform.SetParent(null);
        player.Move.NetworkConnectMove(true);

        // 清掉物品卡住
        if (player.isLocalPlayer || player.IsAI)
        {
            player.Item.isItemBounded = true;
            CmdTurnOnItemBounded(player);
        }
    }

    [Command(requiresAuthority = false)]
    private void CmdTurnOnItemBounded(Player player)
    {
        player.Item.isItemBounded = true;
    }

    [ClientRpc(includeOwner = true)]
    private void UnBindPlayer()
    {
        IsPlaying = false;
        UnFixPlayer(_currentPlayer);
        OnStoppedEvent?.Invoke();
        OnStoppedEvent = null;
    }

    public async UniTask FixPlayer(Player player, BindType bindType)
    {
        // Movement sync is off and the item unbound while the player is placed by hand.
        player.State.AddStateCondition(PlayerState.Production);
        player.Item.CancelItemTween();
        player.Item.ResetItemPosition();
        player.Move.NetworkConnectMove(false);

        player.Item.isItemBounded = false;

        var originPos = player.transform.position;

        // 等待檢查玩家位置
        await UniTask.Yield();
        await UniTask.Yield();

        var spawnPos = _playerController.position;
        var originRot = player.transform.rotation;
        // Parenting keeps world position, then the bind type picks the final spot. With the player
        // at (3,1,0) and the controller at (5,2,0): Zero gives (5,2,0), OnlyX (3,2,0), OnlyY
        // (5,1,0), and EveryDirection moves the controller to (3,1,0) and leaves the player there.
        player.transform.SetParent(_playerController,true);
        switch (bindType)
        {
            case BindType.Zero:
                originPos = new Vector3(spawnPos.x, spawnPos.y, spawnPos.z);
                break;
            case BindType.EveryDirection:
                GetPlayerController.position = originPos;
                break;
            case BindType.OnlyX:
                originPos = new Vector3(originPos.x, spawnPos.y, spawnPos.z);
                break;
            case BindType.OnlyY:
                originPos = new Vector3(spawnPos.x, originPos.y, spawnPos.z);
                break;
            default:
                break;
        }
        player.transform.position = originPos;
        player.transform.rotation = originRot;

        player.Move.NetworkConnectMove(true);
    }

    public async UniTask PDBind(Player player , BindType bindType = BindType.Zero)
    {
        IsPlaying = true;
        var timelineAsset = PlayableDirector.playableAsset as TimelineAsset;
        foreach (var track in timelineAsset.GetOutputTracks())
        {
            // Track names are compared without their last character, so Player1 matches Player;
            // FixPlayer runs once per matching track before the binding.
            string bindingName = track.name.Substring(0, track.name.Length - 1);
            if (bindingName == "Player" || bindingName == "PlayerItem")
            {
                await FixPlayer(player, bindType);
                if (bindingName == "Player")
                {
                    PlayableDirector.SetGenericBinding(track, player.Attack.playerAnimation.playerAnimator);
                }
                if (bindingName == "PlayerItem")
                {
                    PlayableDirector.SetGenericBinding(track, player.productionAnimator);
                }

            }
        }
    }

    public void OnSpawned()
    {
        // Cleared on reuse so a caller waits for this spawn's OnStartClient.
        IsStartClient = false;
    }

    public void OnDespawned()
    {
    }

    public override bool Weaved()
    {
        return true;
    }
}
