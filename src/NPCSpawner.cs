/*
 * Spawns one merchant NPC on the server once players have loaded, then returns the spawner to the
 * network pool. Each client instance subscribes to the local-player-initialized event and waits
 * until PlayerManager.IsAllLoaded. After that, only a server instance spawns: it picks a random
 * prefab, places it at an edge point or, when idle, at the spawner's own position, logs the
 * merchant's arrival and starts its MoveToCenterAround movement.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using CyvaVan.GameLog;
using CyvaVan.Util;
using MemoryPack;
using Mirror;
using UnityEngine;
using Utils;

[MemoryPackable]
public partial struct MerchantAppearLog : INetworkString
{
  public string GetString()
  {
    return LanguageManager.Text("Script_MerchantAppear");
  }
}

public class NPCSpawner : NetworkBehaviour, IUnavailable
{
  [SerializeField]
  private bool isIdle;

  [SerializeField]
  private List<NewMerchantSell> npcPrefabs;

  [SerializeField]
  private string npcId;

  public override void OnStartClient()
  {
    base.OnStartClient();
    PlayerManager.OnLocalPlayerInitialized += OnLocalPlayerInitialized;
  }

  private void OnLocalPlayerInitialized() => wait_initialize().Forget();

  private void OnDestroy()
  {
    PlayerManager.OnLocalPlayerInitialized -= OnLocalPlayerInitialized;
  }

  private async UniTask wait_initialize()
  {
    await UniTask.WaitUntil(() => PlayerManager.IsAllLoaded);
    if (isServer)
      SpawnNPC(npcId);
  }

  [Server]
  private void SpawnNPC(string id)
  {
    if (!NetworkServer.active)
    {
      Debug.LogWarning("[Server] function 'System.Void NPCSpawner::SpawnNPC(System.String)' called when server was not active");
      return;
    }

    if (string.IsNullOrEmpty(id))
      return;

    var position = WorldBound.FindClosestEdgePoint(Random.insideUnitCircle);

    if (isIdle)
    {
      position = transform.position;
    }

    var npc = NetworkPoolManager.Get(npcPrefabs.RandomPick(), position, Quaternion.identity);
    npc.RpcInitialize();
    GameLogger.Log(default(MerchantAppearLog));
    npc.GetComponent<NpcMovementController>().StartMove(npc.GetComponent<MoveToCenterAround>());
    // The callback fires before the release, so whoever registered learns that this spawner is
    // used up; registration overwrites, so only the last callback is kept.
    _unavailableCallback?.Invoke();
    NetworkPoolManager.Release(this);
  }


  private System.Action _unavailableCallback;


  public void RegisterUnavailableCallback(System.Action callback)
  {
    _unavailableCallback = callback;
  }
}
