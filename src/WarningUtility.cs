/*
 * Before the first scene loads, loads every addressable asset under the "WarningRange" key and
 * indexes each asset's WarningRange component by its WarningType. Until this asynchronous load
 * finishes, lookups return null.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.ResourceLocations;

public class WarningUtility : MonoBehaviour
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static async void Initialize()
    {
        IList<IResourceLocation> resourceLocation = await Addressables.LoadResourceLocationsAsync("WarningRange").Task;
        foreach (var location in resourceLocation)
        {
            WarningRange warningRange = (await Addressables.LoadAssetAsync<GameObject>(location).Task).GetComponent<WarningRange>();
            // Two prefabs with the same WarningType raise an exception, which stops loading of the
            // remaining locations.
            if(_presetDict.TryAdd(warningRange.WarningType, warningRange) == false)
            {
                throw new System.Exception($"{warningRange.name} 's {warningRange.WarningType} is overlap.");
            }
        }
    }

    private static Dictionary<WarningType, WarningRange> _presetDict = new();

    public static WarningRange GetWarningRange(WarningType warningType)
    {
        // Returns null for a type that has no loaded prefab.
        _presetDict.TryGetValue(warningType, out var warningRange);
        return warningRange;
    }
}
