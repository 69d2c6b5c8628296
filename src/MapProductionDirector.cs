/*
 * Runs the timeline cutscene that plays when players go through a stage door or arrive on a new
 * map, using Mirror for networking. Each Play overload is a client RPC. It records the current
 * door event or map, does server-only cleanup, points the PlayableDirector at the right asset,
 * moves this object to the spawn point and starts PdBind without awaiting it. PdBind freezes each
 * player under a controller slot, binds the timeline's animation and Cinemachine tracks, and then
 * plays. When the director stops, a stopped handler unbinds the players and then either moves on
 * to the next map or raises OnMapReady.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using _02.Scripts.Entity.Item;
using _02.Scripts.Player;
using Cysharp.Threading.Tasks;
using Data;
using DesignPattern.Singleton;
using Floor;
using Lib.SceneLoader;
using Mirror;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Rendering;
using UnityEngine.Serialization;
using UnityEngine.Timeline;
using ZLinq;

[SingletonLifeTime(LifeTime.Scene)]
public class MapProductionDirector : NetworkSingleton<MapProductionDirector>
{
    [SerializeField, FormerlySerializedAs("_map")]
    private Map map;

    /// <summary>
    /// Set in Awake, so Play and PdBind must not run before Awake.
    /// </summary>
    [NonSerialized] private PlayableDirector PlayableDirector;
    [SerializeField]
    public OverworldCleaner overworldCleaner;
    [SerializeField]
    private UnderworldMapProductionDirector underworldMapProductionDirector;

    /// <summary>
    /// Slots indexed by player order sorted by PlayerId, so timeline track "Player1" drives slot 0
    /// and "Player2" drives slot 1.
    /// </summary>
    [SerializeField, FormerlySerializedAs("_playerControllers")]
    private List<Transform> playerControllers = new List<Transform>();

    public List<Transform> GetPlayerControllers => playerControllers;

    /// <summary>
    /// isPlaying is true from PdBind until UnBindPlayers. The door overload of Play also sets
    /// safeIsPlaying, which WaitSafeIsPlaying clears one second after the unbind.
    /// </summary>
    [FormerlySerializedAs("IsPlaying")] public bool isPlaying = false;
    [FormerlySerializedAs("SafeIsPlaying")] public bool safeIsPlaying = false;

    /// <summary>
    /// UnBindPlayers clears the current door event before the door stop handler checks its type, so
    /// the handler reads this copy instead.
    /// </summary>
    private StageDoorItemEvent _previousStageDoorItemEvent = null;
    private StageDoorItemEvent _currentStageDoorItemEvent = null;
    private Map _currentMap = null;
    public static event Action OnDoorEntered;
    public static event Action OnMapReady;

    /// <summary>
    /// Each HoldPlayer loop reads this field again every frame, so cancelling the latest source
    /// ends every running loop.
    /// </summary>
    private CancellationTokenSource _holdCancellationTokenSource = null;

    private List<Player> _bindedPlayers = new List<Player>();

    protected override void Awake()
    {
        base.Awake();
        PlayableDirector = GetComponent<PlayableDirector>();
    }

    public void TestPlay()
    {
        Play(map);
    }

    public void WipeIn()
    {
        CircleWiper.Instance.WipeIn(1f);
    }

    public void WipeOut()
    {
        CircleWiper.Instance.WipeOut(1f);
    }

    public void KillMonsters()
    {
        var entities = EntityManager.Instance.ObservableEnemies.ToList();
        entities.ForEach(entity => entity.Kill());
    }

    public void ProductionFunc(int index)
    {
        // A door event takes precedence over the map. Both are null after UnBindPlayers, so calls
        // made between playbacks do nothing.
        if (_currentStageDoorItemEvent != null)
        {
            _currentStageDoorItemEvent.ProductionFunc(index);
        }
        else if(_currentMap != null)
        {
            _currentMap.ProductionFunc(index);
        }
    }

    public void ProductionFunc2()
    {
        if (_currentStageDoorItemEvent != null)
        {
            _currentStageDoorItemEvent.ProductionFunc2();
        }
        else if (_currentMap != null)
        {
            _currentMap.ProductionFunc2();
        }
    }

    [ClientRpc]
    public void Play(StageDoorItemEvent stageDoorItemEvent, bool isChangeParent)
    {
        _currentStageDoorItemEvent = stageDoorItemEvent;

        var players = PlayerManager.Players;
        // Only the server strips giant effects from the Daddy player. The loop walks an array copy
        // so that Remove does not change the collection being enumerated.
        if (NetworkServer.active)
        {
            var daddy = PlayerManager.Daddy;
            foreach (var lastingEffect in daddy.LastingEffectHolder.Effects.ToArray())
            {
                if (lastingEffect is LastingEffects.GiantEffect giant)
                {
                    daddy.LastingEffectHolder.Remove(giant);
                }
            }
        }


        MapManager.Instance.SetNextMap(stageDoorItemEvent.nextMapEnum);
        _previousStageDoorItemEvent = stageDoorItemEvent;

        if (NetworkServer.active)
        {
            // Removing the handler before adding it keeps a single subscription even when this
            // overload runs more than once.
            PlayableDirector.stopped -= OnDoorPlayableDirectorStopped;
            PlayableDirector.stopped += OnDoorPlayableDirectorStopped;
        }

        PlayableDirector.playableAsset = stageDoorItemEvent.playableAsset;
        
        // With isChangeParent this object becomes a child of the spawn point at local zero.
        // Otherwise only the world position is copied and the current parent is kept.
        if (isChangeParent)
        {
            transform.SetParent(stageDoorItemEvent.playerSpawnPoint);
            transform.localPosition = Vector3.zero;
        }
        else
        {
            transform.position = stageDoorItemEvent.playerSpawnPoint.position;
        }
        switch (stageDoorItemEvent.nextMapEnum)
        {
            case MapContainer.MapEnum.Treasure: Steam.Achievements.ACH_Treasure.Unlock();
                break;
            case MapContainer.MapEnum.Haven: Steam.Achievements.ACH_Haven.Unlock();
                break;
            case MapContainer.MapEnum.Hell: Steam.Achievements.ACH_Hell.Unlock();
                break;
        }

        safeIsPlaying = true;
        GroupFart.ClearAll();
        OnDoorEntered?.Invoke();
        // The bind runs without being awaited, so this method returns before the timeline starts.
        PdBind(stageDoorItemEvent.BindType).Forget();
    }

    [ClientRpc]
    public void Play(Map map)
    {
        _currentMap = map;

        var players = PlayerManager.Players;
        // On the server, items with no holder that are flagged isRemoveableAfterStage are removed,
        // and boss pieces and experience are cleared before the map timeline plays.
        if (NetworkServer.active)
        {
            foreach (var item in ItemManager.Items)
            {
                if (item.Holder == null && item.isRemoveableAfterStage)
                {
                    item.Remove();
                }
            }
            BossPieceManager.ClearAll();
            ExpManager.Instance.ClearExp();
            
            PlayableDirector.stopped += OnPlayableDirectorStopped;
        }


        MapManager.Instance.GoNextMap();
        PlayableDirector.playableAsset = map.PlayableAsset;
        transform.SetParent(map.PlayerSpawnPoint);
        transform.localPosition = Vector3.zero;
        // Arriving on a map always snaps players onto their slots (BindType.Zero) and teleports
        // the local camera.
        PdBind(BindType.Zero, true).Forget();
    }

    private async UniTask WaitSafeIsPlaying()
    {
        await UniTask.WaitForSeconds(1f);
        safeIsPlaying = false;
    }

    private void OnPlayableDirectorStopped(PlayableDirector director)
    {
        // The handler removes itself, so a later Play(Map) must subscribe it again. isDoor false
        // lets local and AI players get their items bounded again.
        PlayableDirector.stopped -= OnPlayableDirectorStopped;

        UnBindPlayers(false);
        OnMapReady?.Invoke();
    }

    /// <summary>
    /// Subscribed only on the server. It unbinds first, then either builds the underworld room for
    /// a mole-hole door or travels to the map set earlier by SetNextMap.
    /// </summary>
    private void OnDoorPlayableDirectorStopped(PlayableDirector director)
    {
        UnBindPlayers(true);
        if (_previousStageDoorItemEvent is StageDoorItemEventMoleHole)
        {
            overworldCleaner.Clean();
            // The server has already cleaned its own overworld on the line above. This RPC tells
            // clients to clean theirs.
            RpcCleanOverworld();
            var underWorldRoom = Floor.Underworld.Instance.UnderworldRatioController.Room.Get("Door_RandomEncounter");
            underworldMapProductionDirector.CreateAndChangeMap(underWorldRoom);
        }
        else if (NetworkServer.active && MapManager.IsExist)
        {
            MapManager.Instance.NextMap.Go();
        }

        PlayableDirector.stopped -= OnDoorPlayableDirectorStopped;
        PoolManager.ClearInactiveObjects();
    }
    
    [ClientRpc]
    private void RpcCleanOverworld()
    {
        // Skips the host, which already cleaned in OnDoorPlayableDirectorStopped.
        if (NetworkServer.active) return;
        overworldCleaner.Clean();
    }

    /// <summary>
    /// requiresAuthority false lets a client that does not own this object still call the command.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdTurnOnItemBounded(Player player)
    {
        player.Item.isItemBounded = true;
    }

    public void UnFixPlayer(Player player, bool isDoor)
    {
        // Players that FixPlayer never bound are left untouched.
        if (!_bindedPlayers.Contains(player))
        {
            return;
        }
        player.State.RemoveStateCondition(PlayerState.Production);

        player.Item.CancelItemTween();

        if (NetworkServer.active)
        {
            player.IsFreeze = false;
        }

        player.transform.SetParent(null);
        player.Move.NetworkConnectMove(true);

        // Only after map playback does the owning client or the AI set the flag, both locally and
        // on the server through the command.
        if (isDoor is false)
        {
            if (player.isLocalPlayer || player.IsAI)
            {
                player.Item.isItemBounded = true;
                CmdTurnOnItemBounded(player);
            }
        }
    }

    [ClientRpc]
    private void UnBindPlayers(bool isDoor)
    {
        isPlaying = false;
        WaitSafeIsPlaying().Forget();
        _currentStageDoorItemEvent = null;
        _currentMap = null;
        // Ends the HoldPlayer loops, so players are no longer pinned to their slots.
        _holdCancellationTokenSource?.Cancel();

        foreach (var playerObject in PlayerManager.Players)
        {
            UnFixPlayer(playerObject.Player, isDoor);
        }
        // Cleared after the loop because UnFixPlayer checks membership in this list.
        _bindedPlayers.Clear();
    }

    public async UniTask FixPlayer(Player player, Transform targetParent, BindType bindType, bool cameraTeleport)
    {
        player.State.AddStateCondition(PlayerState.Production);

        player.Item.CancelItemTween(false, true, true);
        player.Item.ResetItemPosition();
        player.Item.isItemBounded = false;

        if (NetworkServer.active)
        {
            player.IsFreeze = true;
        }

        // Captured before reparenting because SetParent with worldPositionStays keeps the world
        // pose, and the switch below builds the final position from these values.
        Vector3 originPos = player.transform.position;
        Vector3 targetPos = targetParent.position;

        Quaternion origQ = player.transform.rotation;


        player.Move.NetworkConnectMove(false);
        player.transform.SetParent(targetParent, true);

        _bindedPlayers.Add(player);
        // Example with the player at (5,2,0) and the slot at (0,0,0): Zero gives (0,0,0), OnlyX
        // gives (5,0,0), OnlyY gives (0,2,0). EveryDirection instead moves the slot to the
        // player's own position.
        switch (bindType)
        {
            case BindType.Zero:
                originPos = new Vector3(targetPos.x, targetPos.y, targetPos.z);
                break;
            case BindType.EveryDirection:
                var index = GetPlayerIndex(player.PlayerObjectController);
                playerControllers[index].position = originPos;
                break;
            case BindType.OnlyX:
                originPos = new Vector3(originPos.x, targetPos.y, targetPos.z);
                break;
            case BindType.OnlyY:
                originPos = new Vector3(targetPos.x, originPos.y, targetPos.z);
                break;
        }


        // The original rotation and the chosen world position are restored after reparenting,
        // because the player is now a child of the slot.
        player.transform.rotation = origQ;
        player.transform.position = originPos;

        player.Item.NetworkTransformBase?.ResetState();

        _holdCancellationTokenSource = new CancellationTokenSource();
        // The local pose relative to the slot is captured here, so the player follows the slot as
        // the timeline animates it.
        HoldPlayer(player.transform, player.transform.localPosition, player.transform.localRotation, _holdCancellationTokenSource).Forget();

        // Only a local human player's camera is teleported, and only when asked.
        if (player.isLocalPlayer && player.IsAI is false && cameraTeleport)
        {
            Define.CinemachineCamera.Teleport(player.transform.position);
        }
    }

    /// <summary>
    /// Rewrites the local pose every frame. The loop has no exit of its own and stops only when the
    /// token is cancelled.
    /// </summary>
    private async UniTask HoldPlayer(Transform player, Vector3 localPosition, Quaternion localRotation, CancellationTokenSource cancellationTokenSource)
    {
        _holdCancellationTokenSource = cancellationTokenSource;
        while (true)
        {
            await UniTask.Yield(_holdCancellationTokenSource.Token);

            if (player != null)
            {
                player.localPosition = localPosition;
                player.localRotation = localRotation;
            }
        }
    }

    public int GetPlayerIndex(PlayerObjectController player)
    {
        // Returns the position in ascending PlayerId order, or -1 if the player is absent. For
        // example, ids 7, 3 and 9 sort to 3, 7, 9, so id 7 gives 1.
        var sortPlayers = PlayerManager.Players.OrderBy((x) => x.PlayerId).ToList();
        for (int i = 0; i < sortPlayers.Count; i++)
        {
            if (sortPlayers[i].PlayerId == player.PlayerId)
            {
                return i;
            }
        }

        return -1;
    }

    //만약 플레이어의 수가 2명 이상이면, 루프를 돌면서 한명씩 차례대로 FixPlayer를 실행하는 게 아니라, FixPlayer를 루프 이후에 한번만 실행해야하는 경우가 생긴다면, FixPlayer를 한명씩 실행한 이후에, Playable을 Play하는 게 아니라, 한번 루프를 돌리고, 맨 뒤에 한번 Play를 실행해야하며, 이 경우에 비동기를 await로 기다려야 정상적인 코드 실행이 된다. 
    public async UniTask PdBind(BindType bindType = BindType.Zero, bool cameraTeleport = false)
    {
        isPlaying = true;
        var daddy = PlayerManager.Daddy ?? throw new Exception("Daddy Player is null in MapProductionDirector PdBind");
        
        // On the server, the Daddy player drops any held item of type Player before the players
        // are fixed in place.
        if (NetworkServer.active && daddy.ItemHolder.IsHoldingItem &&
            daddy.ItemHolder.HoldingItem.Type == ItemType.Player)
        {
            daddy.ItemHolder.HoldingItem.Drop();
        }

        // Every slot is reset to local zero before binding, so EveryDirection and the other modes
        // start from the same layout.
        foreach (var playerController in GetPlayerControllers)
        {
            playerController.GetComponent<SortingGroup>().enabled = false;
            playerController.localPosition = Vector3.zero;
        }

        GetComponentsInChildren<BindPlayerToCamera>().ForEach(x => { x.BindPlayer(daddy); });

        var playerList = PlayerManager.Players;
        var sortedPlayers = playerList.OrderBy(x => x.PlayerId).ToList();
        // The asset is expected to be a TimelineAsset, because its output tracks are enumerated
        // below.
        var timelineAsset = PlayableDirector.playableAsset as TimelineAsset;
        var binded = new List<Player>();
        foreach (var track in timelineAsset.GetOutputTracks())
        {
            if (track is AnimationTrack animationTrack)
            {
                // The name without its last character selects the track kind, and the last digit
                // gives the slot. For example, "PlayerItem2" gives kind "PlayerItem" and index 1.
                // Only single-digit suffixes match.
                string name = animationTrack.name[..^1];
                if (name == "Player" || name == "PlayerItem")
                {
                    var number = int.Parse(animationTrack.name.Last().ToString()) - 1;
                    // Tracks for players or slots that do not exist are skipped.
                    if (number >= sortedPlayers.Count || number >= playerControllers.Count)
                    {
                        continue;
                    }

                    var player = sortedPlayers[number].Player;
                    // The Player and PlayerItem tracks share a player, so each player is fixed
                    // only once. Binding is awaited one player at a time.
                    if (!binded.Contains(player))
                    {
                        await FixPlayer(player, playerControllers[number], bindType, cameraTeleport);
                        binded.Add(player);
                    }


                    if (name == "Player")
                    {
                        PlayableDirector.SetGenericBinding(track,
                            sortedPlayers[number].Player.Attack.playerAnimation.playerAnimator);
                    }

                    if (name == "PlayerItem")
                    {
                        PlayableDirector.SetGenericBinding(track, sortedPlayers[number].Player.productionAnimator);
                    }
                }
            }
            else if (track is Unity.Cinemachine.CinemachineTrack)
            {
                // Cinemachine tracks are bound to the brain, and clips named "Main Camera" or
                // "VCam" have their exposed virtual camera reference pointed at the shared camera.
                if (Define.CinemachineCamera == null)
                {
                    Debug.LogError("CinemachineCamera is not set in Define.");
                    continue;
                }
                PlayableDirector.SetGenericBinding(track, Define.CinemachineCamera.CinemachineBrain);
                foreach (var clip in track.GetClips())
                {
                    if (clip.displayName == "Main Camera" || clip.displayName == "VCam")
                    {
                        if (clip.asset is Unity.Cinemachine.CinemachineShot shot)
                        {
                            PlayableDirector.SetReferenceValue(shot.VirtualCamera.exposedName,
                            Define.CinemachineCamera);
                        }
                    }
                }
            }
        }

        // Playback starts only after every track is bound.
        PlayableDirector.Play();
    }

}
