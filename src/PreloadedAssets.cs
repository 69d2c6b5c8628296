/*
 * Exposes six effect prefabs as static properties, each backed by a private LazyResource field
 * that holds that prefab's path; reading a property returns its field's Value.
 */
using CyvaVan.Util;
using UnityEngine;

/// <summary>
/// Effect prefabs many systems spawn, each loaded from Resources the first time it is asked for.
/// </summary>
public static class PreloadedAssets
{
    private static readonly LazyResource<GameObject> Heal = new("Prefab/Effect/HealEffect");
    private static readonly LazyResource<GameObject> Execute = new("Prefab/Effect/ExecuteEffect");
    private static readonly LazyResource<GameObject> Angel = new("Prefab/Effect/AngelEffect");
    private static readonly LazyResource<GameObject> Devil = new("Prefab/Effect/DevilEffect");
    private static readonly LazyResource<GameObject> BrainExplosion = new("Prefab/Effect/BrainExplosionEffect");
    private static readonly LazyResource<GameObject> Drop = new("Prefab/Effect/DropEffect");

    /// <summary>
    /// Each property only forwards to its field's Value, so callers never see the LazyResource
    /// fields themselves; DropEffectPrefab carries a Prefab suffix that the other five names lack.
    /// </summary>
    public static GameObject HealEffect => Heal.Value;
    public static GameObject ExecuteEffect => Execute.Value;
    public static GameObject AngelEffect => Angel.Value;
    public static GameObject DevilEffect => Devil.Value;
    public static GameObject BrainExplosionEffect => BrainExplosion.Value;
    public static GameObject DropEffectPrefab => Drop.Value;
}
