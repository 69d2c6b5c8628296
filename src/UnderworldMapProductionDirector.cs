/*
 * Drives the timeline productions that play when players go through an underworld door, when a new
 * map starts, and when a fall cut scene runs. A door or map start is sent to every client as an
 * RPC. The RPC picks a timeline asset, moves this object to a spawn point, orders the players by
 * PlayerId and hands off to PdBind, which binds the camera, animator and numbered player tracks,
 * freezes the bound players and plays the director. When the director stops, a server-side handler
 * waits for the child ControlTrackHolder directors and unbinds everyone. It then either builds the
 * next map through CreateAndChangeMap or marks the floor ready. _currentDoor and _currentMap
 * decide which object receives the timeline signal callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using _02.Scripts.Entity.StructureEntity.Nexus.UI;
using Cysharp.Threading.Tasks;
using Floor;
using LitMotion;
using Mirror;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Rendering;
using UnityEngine.Serialization;
using UnityEngine.Timeline;

[SingletonLifeTime(LifeTime.Scene)]
public class UnderworldMapProductionDirector : NetworkSingleton<UnderworldMapProductionDirector>
{
    /// <summary>
    /// Slot transforms, one per player position in the timeline; slot i is paired with the i-th
    /// entry of _players when players are bound.
    /// </summary>
    [FormerlySerializedAs("_playerControllers")]
    [SerializeField]
    private List<Transform> playerControllers = new();
    /// <summary>
    /// Working copy of playerControllers for the current production; ReadyBind may drop or reorder
    /// entries, and PdBind and FixPlayer read from this copy.
    /// </summary>
    private List<Transform> SortedPlayerControllers = new();

    private PlayableDirector _playableDirector;

    /// <summary>
    /// Lazily fetches the director on this GameObject; BindCutScene replaces it with a cut scene's
    /// own director, and UnBindPlayers points it back at the local one.
    /// </summary>
    private PlayableDirector PlayableDirector
    {
        get
        {
            if(_playableDirector == null)
            {
                _playableDirector = GetComponent<PlayableDirector>();
            }

            return _playableDirector;
        }
        set => _playableDirector = value;
    }

    /// <summary>
    /// Set true when PdBind starts binding and false again in UnBindPlayers.
    /// </summary>
    [FormerlySerializedAs("IsPlaying")] public bool isPlaying;

    [FormerlySerializedAs("SafeIsPlaying")] [FormerlySerializedAs("_underworld")] [SerializeField]
    private Underworld underworld;

    /// <summary>
    /// Players frozen by FixPlayer; UnFixPlayer only restores players found here, and the list is
    /// cleared after every unbind.
    /// </summary>
    private List<Player> _bindedPlayers = new();
    /// <summary>
    /// Room to build once a door production ends; only the server reads it, in
    /// WaitForOtherDirector.
    /// </summary>
    private Data.Underworld.Room _nextMap;

    private UnderworldDoor _currentDoor;
    private UnderworldMap _currentMap;
    /// <summary>
    /// Directors started by PlayTrackHolder; the end-of-production handler waits until every one of
    /// them counts as finished.
    /// </summary>
    private readonly List<PlayableDirector> _waitingDirectors = new();
    private List<PlayerObjectController> _players = new();

    public List<Transform> GetPlayerControllers => SortedPlayerControllers;

    /// <summary>
    /// Shared by FixPlayer and HoldPlayer; cancelling it in UnBindPlayers stops the hold loop that
    /// last stored it.
    /// </summary>
    private CancellationTokenSource _holdCancellationTokenSource;

    public void WipeIn()
    {
        CircleWiper.Instance.WipeIn();
    }

    public void WipeOut()
    {
        CircleWiper.Instance.WipeOut();
    }

    /// <summary>
    /// ToList takes a snapshot, so the loop kills entities from a copy rather than the live
    /// collection.
    /// </summary>
    public void KillMonsters()
    {
        MonoSingleton<EntityManager>.Instance.ObservableEnemies.ToList().ForEach(entity => entity.Kill());
    }

    /// <summary>
    /// Forwards a timeline signal to the active door, or to the active map when no door is set;
    /// does nothing when neither is set.
    /// </summary>
    public void ProductionFunc(int index)
    {
        if(_currentDoor != null)
            _currentDoor.ProductionFunc(index);
        else if(_currentMap != null) _currentMap.ProductionFunc(index);
    }

    public void ProductionFunc2()
    {
        if(_currentDoor != null)
            _currentDoor.ProductionFunc2();
        else if(_currentMap != null) _currentMap.ProductionFunc2();
    }

    /// <summary>
    /// Starts a door production on every client. Only the server strips GiantEffect lasting effects
    /// from PlayerManager.Daddy and listens for the director stopping, so the follow-up map change
    /// runs once.
    /// </summary>
    [ClientRpc]
    public void PlayDoorDirect(UnderworldDoor stageDoor, bool isChangeParent)
    {
        _currentDoor = stageDoor;
        var daddy = PlayerManager.Daddy;
        if(NetworkServer.active)
        {
            foreach(var effect in daddy.LastingEffectHolder.Effects.OfType<LastingEffects.GiantEffect>().ToArray())
            {
                daddy.LastingEffectHolder.Remove(effect);
            }
        }

        if(NetworkServer.active)
        {
            // Removing before adding keeps a single subscription if a door production starts again
            // before the previous one stopped.
            PlayableDirector.stopped -= OnDoorPlayableDirectorStopped;
            PlayableDirector.stopped += OnDoorPlayableDirectorStopped;
        }

        PlayableDirector.playableAsset = stageDoor.playableAsset;

        // With isChangeParent this object follows the spawn point; otherwise it only copies the
        // spawn point's world position once.
        if(isChangeParent)
        {
            transform.SetParent(stageDoor.playerSpawnPoint);
            transform.localPosition = Vector3.zero;
        }
        else
        {
            transform.position = stageDoor.playerSpawnPoint.position;
        }

        _nextMap = stageDoor.NextMap;

        GroupFart.ClearAll();

        // Players are ordered by PlayerId, so timeline track Player1 maps to the lowest id;
        // ReadyBind may reorder this list afterwards.
        _players = PlayerManager.Players.OrderBy(x => x.PlayerId).ToList();
        SortedPlayerControllers.Clear();
        SortedPlayerControllers.AddRange(playerControllers);

        // ReadyBind must run before PdBind, because PdBind reads the reordered _players and
        // SortedPlayerControllers.
        ReadyBind();
        PdBind(stageDoor.BindType, false).Forget();
    }

    /// <summary>
    /// For an AutoStartUnderWorldDoor, keeps the first player at index 0 and orders the others by
    /// distance to the door spawn point, nearest first. For any other door it only disables the
    /// slots' SortingGroup.
    /// </summary>
    protected virtual void ReadyBind()
    {
        if(_currentDoor == null)
            return;

        if(_currentDoor is not AutoStartUnderWorldDoor autoStartUnderWorldDoor)
        {
            GetPlayerControllers.ForEach(pc => { pc.GetComponent<SortingGroup>().enabled = false; });

            return;
        }

        GetPlayerControllers.ForEach(pc => { pc.GetComponent<SortingGroup>().enabled = true; });

        var players = _players;
        var sortedPlayerControllers = new List<(float distance, Transform transform, PlayerObjectController player)>(playerControllers.Count);

        if(players.Count > 0)
        {
            sortedPlayerControllers.Add((0, playerControllers[0], players[0]));
        }

        // Stops at the shorter of slots and players, and the lists are rebuilt from this result.
        // Example: with 3 slots and 2 players, only indexes 0 and 1 survive.
        for(int i = 1; i < playerControllers.Count; i++)
        {
            if(i >= players.Count) break;

            float distance = Vector2.Distance(players[i].transform.position, autoStartUnderWorldDoor.playerSpawnPoint.position);
            sortedPlayerControllers.Add((distance, playerControllers[i], players[i]));
        }

        if(sortedPlayerControllers.Count > 1)
        {
            // Sorting starts at index 1, so entry 0 stays fixed. Each player keeps its own slot
            // transform; only its index changes, so the nearer player drives track Player2.
            // Example: B at 5 units and C at 2 units give the order A, C, B.
            sortedPlayerControllers.Sort(1, sortedPlayerControllers.Count - 1, Comparer<(float distance, Transform transform, PlayerObjectController player)>.Create((a, b) =>
            {
                return a.distance.CompareTo(b.distance);
            }));
        }

        SortedPlayerControllers.Clear();
        _players.Clear();

        for(int i = 0; i < sortedPlayerControllers.Count; i++)
        {
            SortedPlayerControllers.Add(sortedPlayerControllers[i].transform);
            _players.Add(sortedPlayerControllers[i].player);
        }
    }

    /// <summary>
    /// Runs on every client once a new map is spawned. A Normal map plays its own timeline from its
    /// spawn point, the two fall types go through BindCutScene, and any other type throws.
    /// </summary>
    [ClientRpc]
    private void PlayMapStartDirect(UnderworldMap map)
    {
        _currentMap = map;
        underworld.ChangeMap(map);

        if(map.MapType is UnderworldMapType.Normal)
        {
            if(NetworkServer.active)
            {
                // Only the server subscribes, so WaitForOtherDirector and the floor-ready step run
                // once.
                PlayableDirector.stopped += OnPlayableDirectorStopped;
            }

            PlayableDirector.playableAsset = map.playableAsset;

            transform.SetParent(map.playerSpawnPoint);
            transform.localPosition = Vector3.zero;

            _players = PlayerManager.Players.OrderBy(x => x.PlayerId).ToList();
            SortedPlayerControllers.Clear();
            SortedPlayerControllers.AddRange(playerControllers);

            // Normal maps always snap players onto their slots and teleport the local camera.
            PdBind(BindType.Zero, cameraTeleport: true).Forget();

            return;
        }

        if(map.MapType == UnderworldMapType.FallProduction)
        {
            BindCutScene(CutSceneManager.Instance.FallProductionCutScene);

            return;
        }

        if(map.MapType == UnderworldMapType.UnderWorldFallProduction)
        {
            BindCutScene(CutSceneManager.Instance.UnderGroundFallCutScene);

            return;
        }

        throw new InvalidOperationException($"Unknown UnderworldMapType: {map.MapType}");
    }

    public void ShowCinematicUI()
    {
        CinematicCanvas.Instance.ShowCinematicCanvas(ICinematicUI.CinematicUIType.Ending);
    }

    /// <summary>
    /// After the auto-start door the in-game UI is hidden along with the cinematic canvas;
    /// otherwise only the cinematic canvas is hidden.
    /// </summary>
    public void HideCinematicUI()
    {
        if(_currentDoor is AutoStartUnderWorldDoor)
            CinematicCanvas.Instance.HideCinematicAndOInGameUI();
        else
            CinematicCanvas.Instance.HideCinematicCanvas();
    }

    /// <summary>
    /// Lets a client without authority over this object set isItemBounded on the server copy of its
    /// player.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdTurnOnItemBounded(Player player)
    {
        player.Item.isItemBounded = true;
    }

    /// <summary>
    /// Releases every bound player on each client and cancels the hold loop. Resetting
    /// PlayableDirector undoes the director swap that BindCutScene makes.
    /// </summary>
    [ClientRpc]
    private void UnBindPlayers(bool isDoor)
    {
        isPlaying = false;
        _currentDoor = null;
        _currentMap = null;

        _holdCancellationTokenSource?.Cancel();

        PlayableDirector = GetComponent<PlayableDirector>();

        foreach(var p in PlayerManager.Players) UnFixPlayer(p.Player, isDoor);
        _bindedPlayers.Clear();
    }

    /// <summary>
    /// Each stopped handler unsubscribes itself, so one stop triggers one follow-up.
    /// </summary>
    private void OnPlayableDirectorStopped(PlayableDirector director)
    {
        PlayableDirector.stopped -= OnPlayableDirectorStopped;
        WaitForOtherDirector().Forget();
    }

    private void OnDoorPlayableDirectorStopped(PlayableDirector director)
    {
        PlayableDirector.stopped -= OnDoorPlayableDirectorStopped;
        WaitForOtherDirector(isDoor: true).Forget();
    }

    /// <summary>
    /// A null director counts as finished. Hold directors are judged by time against duration, and
    /// None directors by not being in the Playing state. Any other wrap mode returns false.
    /// </summary>
    private bool IsProductionEnd(PlayableDirector director)
    {
        if(director == null)
            return true;

        if(director.extrapolationMode == DirectorWrapMode.Hold)
        {
            return director.time >= (director.duration - float.Epsilon);
        }

        if(director.extrapolationMode == DirectorWrapMode.None)
        {
            return director.state != UnityEngine.Playables.PlayState.Playing;
        }

        return false;
    }

    /// <summary>
    /// Polls each frame until all queued directors are finished, then clears the queue and unbinds.
    /// After a door, the server builds _nextMap. After a map, the server ends the game when the map
    /// holds an EndingPlayer, and FloorReady is called.
    /// </summary>
    private async UniTask WaitForOtherDirector(bool isDoor = false)
    {
        await UniTask.WaitUntil(() => _waitingDirectors.All(IsProductionEnd));
        _waitingDirectors.Clear();

        UnBindPlayers(isDoor: true);

        if(isDoor)
        {
            // The overworld cleaner runs only when not currently in the underworld.
            if(!NetworkSingleton<Underworld>.Instance.IsUnderworld.CurrentValue)
            {
                NetworkSingleton<MapProductionDirector>.Instance?.overworldCleaner?.Clean();
            }

            if(NetworkServer.active)
            {
                if(_nextMap == null) throw new Exception("nextMap is null");

                CreateAndChangeMap(_nextMap);
            }
        }
        else
        {
            if(_currentMap != null && _currentMap.GetComponentInChildren<EndingPlayer>())
            {
                if(NetworkServer.active)
                {
                    NetworkSingleton<GameOverHandler>.Instance.OnLastWaveEnded();
                }
            }

            NetworkSingleton<Underworld>.Instance.FloorReady();
        }
    }

    /// <summary>
    /// Server-only map swap. It hides the old map on all clients, releases stage entities and
    /// items, and destroys the old map. After a delay it clears inactive pooled objects on the
    /// clients, then spawns the new room and starts its production.
    /// </summary>
    [Server]
    public void CreateAndChangeMap(Data.Underworld.Room room)
    {
        if(!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void UnderworldMapProductionDirector::CreateAndChangeMap(Data.Underworld.Room)' called when server was not active");
            return;
        }

        transform.parent = null;
        var currentMap = NetworkSingleton<Underworld>.Instance.CurrentMap.CurrentValue;

        RpcDisableMap();
        CleanUp();

        if(currentMap != null)
        {
            // Networked children are detached first so that destroying the map object does not
            // destroy them with it.
            var networkIdentities = currentMap.gameObject.GetComponentsInChildren<NetworkIdentity>();
            foreach(var networkIdentity in networkIdentities)
            {
                networkIdentity.transform.SetParent(null);
            }

            currentMap.gameObject.SetActive(false);
            NetworkServer.Destroy(currentMap.gameObject);
            Destroy(currentMap.gameObject);
        }

        NetworkSingleton<Underworld>.Instance.ClearObjects();

        // A held item of type Player is dropped before the swap.
        if(PlayerManager.Daddy.ItemHolder.IsHoldingItem && PlayerManager.Daddy.ItemHolder.HoldingItem.Type == Data.ItemType.Player)
        {
            PlayerManager.Daddy.ItemHolder.HoldingItem.Drop();
        }

        // Delays are in milliseconds: 100 before clients clear inactive pooled objects, then 1000
        // more before the room prefab is instantiated at the origin, spawned, and started with
        // PlayMapStartDirect.
        UniTask.Void(async () =>
        {
            await UniTask.Delay(100);

            RpcClearInactiveMapObjects();
            await UniTask.Delay(1000);

            UnderworldMap newMap = Instantiate(room.Prefab.Value, Vector3.zero, Quaternion.identity).GetComponent<UnderworldMap>();
            NetworkServer.Spawn(newMap.gameObject);
            PlayMapStartDirect(newMap);
        });
    }

    /// <summary>
    /// Releases plant, NPC, zombie and enemy entities back to the network pool and clears friends,
    /// doors, boss pieces, experience and boss rings. Each query is copied with ToArray, so
    /// releasing works on a snapshot.
    /// </summary>
    private static void CleanUp()
    {
        // 생성한 엔티티 삭제처리
        foreach (var entity in MonoSingleton<EntityManager>.Instance.LivingEntities.Where(x => x.EntityType.HasAnyFlag(EntityType.Plant)).ToArray())
        {
            NetworkPoolManager.Release(entity);
        }

        foreach (var entity in MonoSingleton<EntityManager>.Instance.LivingEntities.Where(x => x.EntityType.HasFlag(EntityType.Npc)).ToArray())
        {
            NetworkPoolManager.Release(entity);
        }

        foreach (var entity in MonoSingleton<EntityManager>.Instance.LivingEntities.Where(x => x.EntityType.HasAnyFlag(EntityType.Zombie)).ToArray())
        {
            NetworkPoolManager.Release(entity);
        }

        foreach (var entity in MonoSingleton<EntityManager>.Instance.ObservableEnemies.ToArray())
        {
            NetworkPoolManager.Release(entity);
        }

        Helpers.FriendHelper.ClearFriends();
        UnderworldDoor.ClearAllDoors();

        // 떨어진 아이템 삭제
        foreach(var item in ItemManager.Items.Where(item => item.Holder == null && item.isRemoveableAfterStage))
        {
            item.Remove();
        }

        // Items flagged ForceRemoveAfterStage are removed even when someone holds them, since
        // Holder is not checked here.
        foreach(var item in ItemManager.Items.Where(item => item.Data.Interaction.ForceRemoveAfterStage))
        {
            item.Remove();
        }

        BossPieceManager.ClearAll();
        NetworkSingleton<ExpManager>.Instance.ClearExp();
        BossRing.ClearBossRings();
    }

    /// <summary>
    /// Detaches this object first because it may be parented under the map's spawn point, and
    /// hiding the map would otherwise deactivate it too.
    /// </summary>
    [ClientRpc]
    private void RpcDisableMap()
    {
        transform.parent = null;
        if(NetworkSingleton<Underworld>.Instance.CurrentMap.CurrentValue == null) return;
        NetworkSingleton<Underworld>.Instance.CurrentMap.CurrentValue.gameObject.SetActive(false);
    }

    [ClientRpc]
    private void RpcClearInactiveMapObjects()
    {
        PoolManager.ClearInactiveObjects();
    }

    /// <summary>
    /// Reverses FixPlayer, and returns early for players not in _bindedPlayers. The item-bound flag
    /// is restored only after a map production and only for the local player or an AI; the command
    /// also sets it on the server.
    /// </summary>
    private void UnFixPlayer(Player player, bool isDoor)
    {
        if(!_bindedPlayers.Contains(player))
            return;

        player.State.RemoveStateCondition(PlayerState.Production);
        player.Item.CancelItemTween();

        if(NetworkServer.active)
            player.IsFreeze = false;

        player.transform.SetParent(null);
        player.Move.NetworkConnectMove(true);

        if(isDoor || player is { isLocalPlayer: false, IsAI: false })
            return;

        player.Item.isItemBounded = true;
        CmdTurnOnItemBounded(player);
    }

    /// <summary>
    /// Freezes a player for the production: parents it under its slot, positions it by bindType,
    /// and starts HoldPlayer to pin the resulting local pose. Completes synchronously.
    /// </summary>
    private UniTask FixPlayer(Player player, Transform targetParent, BindType bindType, bool cameraTeleport)
    {
        player.State.AddStateCondition(PlayerState.Production);
        player.Item.CancelItemTween(UseNowSpeed: false, freezeItem: true);
        player.Item.isItemBounded = false;
        if(NetworkServer.active)
            player.IsFreeze = true;

        var playerPos = player.transform.position;
        var targetPos = targetParent.position;
        var playerRotation = player.transform.rotation;

        player.Move.NetworkConnectMove(false);
        player.transform.SetParent(targetParent, true);

        _bindedPlayers.Add(player);

        // Zero snaps the player to the slot. OnlyX keeps the player's x and takes y and z from the
        // slot, and OnlyY keeps y. EveryDirection moves the slot to the player instead. Example: a
        // player at (4,2,0) and a slot at (0,0,0) with OnlyX gives (4,0,0).
        switch(bindType)
        {
            case BindType.Zero:
                playerPos = new Vector3(targetPos.x, targetPos.y, targetPos.z);
                break;
            case BindType.EveryDirection:
                var playerIndex = GetPlayerIndex(player.PlayerObjectController);
                SortedPlayerControllers[playerIndex].position = playerPos;
                break;
            case BindType.OnlyX:
                playerPos = new Vector3(playerPos.x, targetPos.y, targetPos.z);
                break;
            case BindType.OnlyY:
                playerPos = new Vector3(targetPos.x, playerPos.y, targetPos.z);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(bindType), bindType, null);
        }

        player.transform.rotation = playerRotation;
        player.transform.position = playerPos;

        if(player.Item.NetworkTransformBase != null)
        {
            player.Item.NetworkTransformBase.ResetState();
        }

        // Linking to destroyCancellationToken also ends the hold loop when this object is
        // destroyed.
        _holdCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        HoldPlayer(player.transform, player.transform.localPosition, player.transform.localRotation, _holdCancellationTokenSource).Forget();

        if(cameraTeleport && player is { isLocalPlayer: true, IsAI: false })
        {
            // 무슨 이유에선진 모르겠는데, 필드거쳐 텔레포트 하면 이상해지는데, 인게임에서는 카메라가 움직이지 않아서 그냥 밀어줌
            Define.CinemachineCamera?.Teleport(player.transform.position);
        }

        return UniTask.CompletedTask;
    }

    /// <summary>
    /// Re-applies the stored local pose after every frame yield until the source is cancelled. The
    /// player therefore follows its slot as the slot animates, and no other motion moves it.
    /// </summary>
    private async UniTask HoldPlayer(Transform player, Vector3 localPosition, Quaternion localRotation, CancellationTokenSource cancellationTokenSource)
    {
        _holdCancellationTokenSource = cancellationTokenSource;

        while(!cancellationTokenSource.IsCancellationRequested)
        {
            await UniTask.Yield(_holdCancellationTokenSource.Token);
            player.localPosition = localPosition;
            player.localRotation = localRotation;
        }
    }

    /// <summary>
    /// Finds a player's index in _players by PlayerId; returns -1 when the player is absent.
    /// </summary>
    private int GetPlayerIndex(PlayerObjectController player)
    {
        for(int i = 0; i < _players.Count; i++)
        {
            if(_players[i].PlayerId == player.PlayerId) return i;
        }

        return -1;
    }


    private CutScene _currentCutScene;

    /// <summary>
    /// Swaps PlayableDirector to the cut scene's director. It then moves the cut scene to the map
    /// spawn point and this object to the cut scene spawn point, and binds players as for a Normal
    /// map. The swap must come before PdBind, which reads PlayableDirector.playableAsset.
    /// </summary>
    private void BindCutScene(CutScene cutScene)
    {
        _currentCutScene = cutScene;

        PlayableDirector.playableAsset = cutScene.PlayableAsset;
        PlayableDirector = cutScene.PlayableDirector;
        PlayableDirector.stopped += OnDirectorStopped;

        if(_currentMap == null)
        {
            Debug.LogError("Current Map is null");
            return;
        }

        cutScene.transform.SetParent(_currentMap.playerSpawnPoint);
        cutScene.transform.localPosition = Vector3.zero;
        transform.SetParent(cutScene.SpawnPoint);
        transform.localPosition = Vector3.zero;

        _players = PlayerManager.Players.OrderBy(x => x.PlayerId).ToList();
        SortedPlayerControllers.Clear();
        SortedPlayerControllers.AddRange(playerControllers);

        cutScene.Bind();
        PdBind(BindType.Zero, cameraTeleport: true).Forget();
    }

    public void ShowNumberText()
    {
        CinematicCanvas.Instance.ShowNumberText();
    }

    public void HideNumberText()
    {
        CinematicCanvas.Instance.HideNumberText();
    }

    /// <summary>
    /// Runs on every client, since the subscription in BindCutScene is not gated to the server;
    /// only the server goes on to unbind players and call FloorReady.
    /// </summary>
    private void OnDirectorStopped(PlayableDirector director)
    {
        if(_currentCutScene != null)
        {
            _currentCutScene.OnDirectorStopped(director);
        }

        PlayableDirector.stopped -= OnDirectorStopped;

        if(!NetworkServer.active) return;

        UnBindPlayers(isDoor: false);
        _currentCutScene = null;
        NetworkSingleton<Underworld>.Instance.FloorReady();
    }

    public void CameraShake(float strength)
    {
        ShakeCamera.Instance.GoShake(strength, 1);
    }

    /// <summary>
    /// Binds the current timeline. Camera tracks go to the shared Cinemachine camera, the Movement
    /// track to this object's Animator, and numbered Player and PlayerItem tracks to the matching
    /// player's animators. It then starts the ControlTrackHolder directors on the door or map and
    /// plays the main director.
    /// </summary>
    private async UniTask PdBind(BindType bindType = BindType.Zero, bool cameraTeleport = false)
    {
        var daddy = PlayerManager.Daddy ?? throw new Exception("Daddy Player is null in MapProductionDirector PdBind");

        Util.ForEach(GetComponentsInChildren<BindPlayerToCamera>(), x => x.BindPlayer(daddy));

        isPlaying = true;

        var timeLine = PlayableDirector.playableAsset as TimelineAsset;
        var bindedPc = new List<Player>();
        if(timeLine == null)
            throw new Exception("playableDirector.playableAsset is null or not TimelineAsset");

        using(var enumerator = timeLine.GetOutputTracks().GetEnumerator())
        {
            while(enumerator.MoveNext())
            {
                var track = enumerator.Current;

                if(track is CinemachineTrack)
                {
                    if(Define.CinemachineCamera == null)
                    {
                        Debug.LogError("CinemachineCamera is not set in Define.");
                        return;
                    }

                    PlayableDirector.SetGenericBinding(track, Define.CinemachineCamera.CinemachineBrain);

                    using var clipsEnumerator = track.GetClips().GetEnumerator();

                    while(clipsEnumerator.MoveNext())
                    {
                        var clip = clipsEnumerator.Current;
                        // Only clips named Main Camera or VCam get their exposed virtual camera
                        // reference pointed at the shared camera.
                        if(clip.displayName == "Main Camera" || clip.displayName == "VCam")
                        {
                            var shot = clip.asset as CinemachineShot;
                            if(shot == null) continue;
                            PlayableDirector.SetReferenceValue(shot.VirtualCamera.exposedName, Define.CinemachineCamera);
                        }
                    }
                }
                else if(track.name == "Movement")
                {
                    PlayableDirector.SetGenericBinding(track, GetComponent<Animator>());
                }
                else
                {
                    // Track names end in one digit giving a 1-based player number. Example:
                    // Player2 gives trackName Player and index 1. Tracks past the player count are
                    // skipped.
                    var trackName = track.name[..^1];
                    if(trackName is "Player" or "PlayerItem")
                    {
                        var playerIndexString = track.name.Last();
                        int playerIndex = int.Parse(playerIndexString.ToString()) - 1;
                        if(playerIndex >= _players.Count)
                            continue;
                        var player = _players[playerIndex].Player;
                        // A player with both a Player and a PlayerItem track is fixed only once.
                        if(!bindedPc.Contains(player))
                        {
                            await FixPlayer(player, SortedPlayerControllers[playerIndex], bindType, cameraTeleport);
                            bindedPc.Add(player);
                        }

                        switch(trackName)
                        {
                            case "Player":
                                PlayableDirector.SetGenericBinding(track, _players[playerIndex].Player.Attack.playerAnimation.playerAnimator);
                                break;

                            case "PlayerItem":
                                PlayableDirector.SetGenericBinding(track, _players[playerIndex].Player.productionAnimator);
                                break;
                        }
                    }
                }
            }
        }

        if(_currentDoor != null)
        {
            PlayTrackHolder(_currentDoor.gameObject);
        }

        if(_currentMap != null)
        {
            PlayTrackHolder(_currentMap.gameObject);
        }

        PlayableDirector.Play();
    }

    /// <summary>
    /// Each holder's director is played and queued in _waitingDirectors, so the stopped handler
    /// waits for it too.
    /// </summary>
    private void PlayTrackHolder(GameObject trackHolder)
    {
        var trackHolders = trackHolder.GetComponentsInChildren<ControlTrackHolder>();

        if(trackHolders != null)
        {
            foreach(var holder in trackHolders)
            {
                holder.Director.Play();
                _waitingDirectors.Add(holder.Director);
            }
        }
    }
}
