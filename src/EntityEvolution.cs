/*
 * Turns a spawned entity into its evolved form, picked by how many entities with the same data id
 * have started on this client since the last single-mode scene load. A static per-id counter grows
 * in OnStartClient and is capped at the number of evolution entries. On the server, the chosen
 * monster is spawned in place with the synced SummonType and PingType, and this object is then
 * released to the pool.
 */
using System;
using System.Collections.Generic;
using InGame;
using CyvaVan.Data;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// 레벨에 따라서 진화시켜주는 컴포넌트
/// </summary>
[RequireComponent(typeof(Entity))]
public class EntityEvolution : NetworkBehaviour, IPingable, ISummonable
{
    private Entity _entity;

    /// <summary>
    /// SyncVars, so the server's ping and summon settings reach clients before OnStartClient and
    /// the replacement spawn receives them.
    /// </summary>
    [SyncVar]
    private PingType _pingType;
    [SyncVar]
    private SummonType _summonType;

    private static readonly Dictionary<string, int> EntityEvolutionLevel = new();

    private void Awake()
    {
        _entity = GetComponent<Entity>();
    }

    public PingType PingType
    {
        get => _pingType;
        set => _pingType = value;
    }

    public SummonType SummonType
    {
        get => _summonType;
        set => _summonType = value;
    }

    [RuntimeInitializeOnLoadMethod]
    private static void LevelClear()
    {
        // Subscribes once when the game loads, so the counters reset only on single-mode scene
        // loads; additive loads keep them.
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode loadSceneMode)
    {
        if (loadSceneMode != LoadSceneMode.Single)
        {
            return;
        }

        EntityEvolutionLevel.Clear();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        var id = _entity.Data.Id;

        // The first start of an id sets the counter to 1, and each later start adds one; every
        // client, host included, counts on its own.
        if (!EntityEvolutionLevel.TryAdd(id, 1))
        {
            EntityEvolutionLevel[id]++;
        }

        // Example: with 3 evolutions, the 5th start gives min(5, 3) = 3 and picks index 2; the
        // array must not be empty.
        var level = Mathf.Min(EntityEvolutionLevel[id], Database.Search<Data.EntityEvolution>(id).Evloutions.Length);
        var evolutionEntityKey = Database.Search<Data.EntityEvolution>(id).Evloutions[level - 1];

        // Clients stop after counting, so only the server spawns the replacement and releases this
        // object.
        if (!NetworkServer.active)
        {
            return;
        }

        WaveManager.SpawnMonster(evolutionEntityKey, transform.position, SummonType, PingType);
        NetworkPoolManager.Release(this);
    }
}
