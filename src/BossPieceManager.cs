/*
 * Keeps static registries of BossPiece objects (a list, a set for membership checks and a map by
 * instance ID) and raises events on register and unregister. The collections are static, so every
 * instance shares them. The scene-unload handler hooked in Awake empties all three without raising
 * unregister events.
 */
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;

[SingletonLifeTime(LifeTime.Network)]
public class BossPieceManager : NetworkSingleton<BossPieceManager>
{
    public static List<BossPiece> Pieces { get; } = new();
    private static readonly HashSet<BossPiece> ManagedPiece = new();
    private static readonly Dictionary<int, BossPiece> PieceDictionary = new();

    public static event Action<BossPiece> OnPieceRegistered;
    public static event Action<BossPiece> OnPieceUnregistered;

    protected override void Awake()
    {
        base.Awake();
        SceneManager.sceneUnloaded += OnSceneUnloaded;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        SceneManager.sceneUnloaded -= OnSceneUnloaded;
    }

    public static void Register(BossPiece item)
    {
        Pieces.Add(item);
        ManagedPiece.Add(item);
        // On a duplicate ID the piece is still appended to Pieces and the registered event still
        // fires. Only the map keeps the first entry.
        if (!PieceDictionary.TryAdd(item.GetInstanceID(), item))
            Debug.LogError($"Item {item} already registered", item);
        OnPieceRegistered?.Invoke(item);
    }

    public static void Unregister(BossPiece item)
    {
        // Unregistering a piece that is not in the set raises no event.
        if (!ManagedPiece.Contains(item))
            return;
        Pieces.Remove(item);
        ManagedPiece.Remove(item);
        PieceDictionary.Remove(item.GetInstanceID());

        OnPieceUnregistered?.Invoke(item);
    }

    public static void ClearAll()
    {
        foreach (var item in Pieces)
        {
            item.Remove();
        }
    }

    private static void OnSceneUnloaded(Scene scene)
    {
        Pieces.Clear();
        ManagedPiece.Clear();
        PieceDictionary.Clear();
    }
}
