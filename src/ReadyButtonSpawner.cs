/*
 * Drops one ready button per added player on the server, throws each outward onto a circle, and
 * mirrors the list of live buttons to clients. OnPlayerAdded drives SpawnReadyButton, whose RPCs
 * play the jump and record each flying button in _tweeningItems. AddSpawnedReadyButton and
 * RemoveSpawnedReadyButton keep the server list and the client copies in step. When a player
 * leaves without the ready trait, one button is chosen and removed. Clients that join late ask the
 * server through CmdSyncReadyButton for the current buttons and snap flying ones to their targets.
 */
using System.Collections.Generic;
using ZLinq;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using Traits;
using UnityEngine;

[SingletonLifeTime(LifeTime.Scene)]
public class ReadyButtonSpawner : NetworkSingleton<ReadyButtonSpawner>
{
    private const float Distance = 1.5f;

    /// <summary>
    /// 생성된 레디 버튼들이 날아가는 동안 관리되는 큐
    /// </summary>
    private readonly Queue<TweeningItem> _tweeningItems = new();

    /// <summary>
    /// 생성된 레디 버튼 리스트입니다.
    /// 레디 버튼이 삭제되면 해당 버튼이 리스트에서 삭제됩니다.
    /// </summary>
    private readonly List<Item> _spawnedReadyButtons = new();

    /// <summary>
    /// 각 플레이어마다 스폰되는 각도
    /// </summary>
    private float _spawnAngle;

    public IReadOnlyList<Item> SpawnedReadyButtons => _spawnedReadyButtons;

    /// <summary>
    /// Pairs a flying button with its landing position so that clients joining late can snap it
    /// there.
    /// </summary>
    private struct TweeningItem
    {
        public Item Item;
        public Vector2 Target;
    }

    private void OnDestroy()
    {
        PlayerManager.OnServerPlayerRemoving -= OnServerPlayerRemoving;
        PlayerManager.OnPlayerAdded -= OnPlayerAdded;
        _spawnedReadyButtons.Clear();
        _tweeningItems.Clear();
    }

    private void OnServerPlayerRemoving(PlayerObjectController player)
    {
        List<PlayerObjectController> players = PlayerManager.Players.FindAll(x => x != player);

        if (!player)
        {
            Debug.LogWarning("ReadyButtonSpawner: Player not found");
            return;
        }

        if (!player.Player || !player.Player.TraitHolder)
        {
            Debug.LogWarning("ReadyButtonSpawner: Player or TraitHolder is null");
            return;
        }

        TraitGroup[] traitGroups = player.Player.TraitHolder.TraitGroups;
        // Arrays with fewer than two groups are rejected before they are indexed by
        // TraitType.Permanent.
        if (traitGroups == null || traitGroups.Length <= 1)
        {
            Debug.LogWarning("ReadyButtonSpawner: TraitGroups is invalid");
            return;
        }

        // A leaving player who already carries the ready trait is skipped, so no button is
        // removed.
        if (traitGroups[(int)TraitType.Permanent].IsExist("Trait_Ready"))
        {
            return;
        }

        float maxDistance = float.MinValue;
        int targetIndex = -1;
        for (int i = 0; i < _spawnedReadyButtons.Count; i++)
        {
            Item readyButton = _spawnedReadyButtons[i];

            if (!readyButton)
            {
                Debug.LogWarning("ReadyButtonSpawner: Ready button is null");
                continue;
            }

            // 레디 버튼을 소유한 클라이언트가 삭제되는 클라이언트일 경우 무조건 삭제
            if (readyButton.Holder == player?.Player?.ItemHolder)
            {
                targetIndex = i;
                break;
            }

            // For each unheld button, any distance to a remaining player that exceeds the maximum
            // recorded before this button raises maxDistance and selects this index.
            if (!readyButton.IsHeld)
            {
                // 가장 먼 거리에 있는 레디 버튼 찾기
                float maxDistance2 = maxDistance;

                float DistanceToPlayer(PlayerObjectController x)
                    => Vector3.Distance(readyButton.transform.position, x.transform.position);

                foreach (float distance in players.Where(x => x != null && x.Player != null).Select(DistanceToPlayer).Where(distance => distance > maxDistance2))
                {
                    maxDistance = distance;
                    targetIndex = i;
                }
            }
        }

        // targetIndex stays -1 when no button qualifies, for example when the list is empty or
        // every button is missing or held by other players.
        if (targetIndex == -1)
        {
            Debug.LogWarning("ReadyButtonSpawner: No target to remove");
            return;
        }

        Item target = _spawnedReadyButtons[targetIndex];
        if (!target)
        {
            Debug.LogWarning("ReadyButtonSpawner: Target button is null");
            return;
        }
        target.Remove();

        RemoveItemInTweenQueue(target);

        RemoveSpawnedReadyButton(target);
    }

    private void OnServerClientDisconnecting(NetworkConnectionToClient obj)
    {
        if (!obj.identity)
            return;

        _spawnAngle -= 360 / 5f;

        List<PlayerObjectController> players = PlayerManager.Players.FindAll(player => player.connectionToClient != obj);
        PlayerObjectController player = PlayerManager.Players.Find(player => player.connectionToClient == obj);
        int spawnedReadyButtonCount = _spawnedReadyButtons.Count;
        int readyButtonForDestroy = players.Count - NetworkSingleton<LobbyManager>.Instance.ReadyPlayers.Count - (player.Player.TraitHolder.IsHaveTrait("Trait_Ready") ? 1 : 0);
    }

    private void RemoveItemInTweenQueue(Item target)
    {
        // Rebuilds the queue without the target and keeps the other entries in their original
        // order.
        Queue<TweeningItem> keepQueue = new Queue<TweeningItem>();
        while (_tweeningItems.Count > 0)
        {
            TweeningItem item = _tweeningItems.Dequeue();

            if (item.Item != target)
            {
                keepQueue.Enqueue(item);
            }
        }
        _tweeningItems.Clear();
        foreach (TweeningItem item in keepQueue)
        {
            _tweeningItems.Enqueue(item);
        }
    }

    public override void OnStartClient()
    {
        // Only pure clients request a sync, because a host already shares the server's lists.
        if (!isServer) // isServer가 false일 때만 호출
        {
            CmdSyncReadyButton();
        }
    }

    [Command(requiresAuthority = false)]
    private void CmdSyncReadyButton()
    {
        RpcSyncReadyButton(_tweeningItems.ToArray(), _spawnedReadyButtons.ToArray());
    }

    [ClientRpc]
    private void RpcSyncReadyButton(TweeningItem[] tweeningItems, Item[] spawnedReadyButtons)
    {
        // Buttons still in flight are placed at their landing point, since this client never
        // started their jump tween.
        foreach (TweeningItem item in tweeningItems)
        {
            if (item.Item)
            {
                item.Item.transform.position = item.Target;
            }
        }

        foreach (Item button in spawnedReadyButtons)
        {
            // Destroyed buttons and buttons already known are skipped, so repeated syncs add no
            // duplicates.
            if (!button || _spawnedReadyButtons.Contains(button))
            {
                continue;
            }

            _spawnedReadyButtons.Add(button);
        }
    }

    public override void OnStartServer()
    {
        base.OnStartServer();

        PlayerManager.OnServerPlayerRemoving += OnServerPlayerRemoving;
        PlayerManager.OnPlayerAdded += OnPlayerAdded;
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        PlayerManager.OnServerPlayerRemoving -= OnServerPlayerRemoving;
        PlayerManager.OnPlayerAdded -= OnPlayerAdded;
    }

    private void OnPlayerAdded(PlayerObjectController player)
    {
        SpawnReadyButton();
    }

    [Server]
    private void SpawnReadyButton()
    {
        // The angle advances 72 degrees per spawn. With Distance 1.5, the first button lands at
        // (1.5, 0), the second near (0.46, 1.43), and the sixth comes back to angle 360, the same
        // spot as the first.
        Vector3 spawnPos = new Vector3(Mathf.Cos(_spawnAngle * Mathf.Deg2Rad), Mathf.Sin(_spawnAngle * Mathf.Deg2Rad), 0) * Distance;
        var readyButton = CyvaVan.Data.Database.Search<Data.Items.Item>("Item_ReadyButton").Spawn(Vector3.zero, Quaternion.identity, float.NaN, ItemSpawnType.Drop);
        readyButton.ClearTraits();
        // Traits are cleared first so that the button carries only the ready trait.
        readyButton.AddTrait(TraitManager.CreateTrait(CyvaVan.Data.Database.Search<Data.Traits.Trait>("Trait_Ready")));
        readyButton.OnRemoveEvent += OnReadyDestroyHandle;
        RpcJumpCreateEffect(readyButton, spawnPos);
        _spawnAngle += 360 / 5f;
        AddSpawnedReadyButton(readyButton);
        RpcInitializeReadyButton(readyButton);

        return;

        // This local handler captures its own button, so each spawned button unsubscribes only
        // itself when it is removed.
        void OnReadyDestroyHandle(object o, ItemEventArgs itemEventArgs)
        {
            RemoveSpawnedReadyButton(readyButton);
            readyButton.OnRemoveEvent -= OnReadyDestroyHandle;
            RemoveItemInTweenQueue(readyButton);
        }
    }

    [ServerCallback]
    private void AddSpawnedReadyButton(Item item)
    {
        if (!NetworkServer.active)
        {
            return;
        }

        // The server updates its own list here, and the RPC then brings only pure clients in line.
        _spawnedReadyButtons.Add(item);
        RpcAddSpawnedReadyButton(item);
    }

    [ClientRpc]
    private void RpcAddSpawnedReadyButton(Item item)
    {
        // A host also runs this RPC, so it returns early to avoid adding the same button a second
        // time.
        if (NetworkServer.active)
        {
            return;
        }

        _spawnedReadyButtons.Add(item);
    }

    [ServerCallback]
    private void RemoveSpawnedReadyButton(Item item)
    {
        if (!NetworkServer.active)
        {
            return;
        }

        _spawnedReadyButtons.Remove(item);
        RpcRemoveSpawnedReadyButton(item);
    }

    [ClientRpc]
    private void RpcRemoveSpawnedReadyButton(Item item)
    {
        if (NetworkServer.active)
        {
            return;
        }

        _spawnedReadyButtons.Remove(item);
    }

    [ClientRpc]
    private void RpcInitializeReadyButton(Item readyButton)
    {
        InitializeReadyButtonAsync(readyButton).Forget();
    }

    private async UniTaskVoid InitializeReadyButtonAsync(Item readyButton)
    {
        // Waits for the local player before reading its traits, because the RPC can arrive before
        // that player exists.
        Player player = await PlayerManager.WaitForLocalPlayerAsync(destroyCancellationToken);
        if (!readyButton) // 대기하는 동안 레디 버튼이 파괴된 경우
            return;
        // A button is usable only on clients whose player does not yet have Trait_Ready among its
        // permanent traits.
        readyButton.IsAvailable = !player.TraitHolder.PermanentTraits.Any(x => x.Data.Id == "Trait_Ready");
    }

    [ClientRpc]
    private void RpcJumpCreateEffect(Item item, Vector3 spawnPos)
    {
        if (!item)
        {
            Debug.LogWarning("ReadyButtonSpawner: Item is null in RpcJumpCreateEffect");
            return;
        }

        // Jumps to spawnPos over 0.5 s with a jump height equal to its distance from the origin
        // (1.5 here), and is linked to the item so that destroying the item kills the tween.
        item.transform.DOJump(spawnPos, spawnPos.magnitude, 1, 0.5f).SetEase(Ease.Linear).SetLink(item.gameObject).OnComplete(() =>
        {
            if (NetworkSingleton<EffectManager>.IsExist && item)
            {
                NetworkSingleton<EffectManager>.Instance.CreateEffect(PreloadedAssets.DropEffectPrefab, item.transform.position, Vector2.zero);
            }

            // Completion dequeues the oldest entry rather than searching the queue for this item.
            if (_tweeningItems.Count > 0)
            {
                _tweeningItems.Dequeue();
            }
        });

        // The entry is queued right after the jump starts, so a late sync still finds it until the
        // jump completes.
        _tweeningItems.Enqueue(new TweeningItem { Item = item, Target = spawnPos });
    }
}
