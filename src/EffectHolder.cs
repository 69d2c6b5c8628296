/*
 * Keeps per-EffectType prefab, sound and layer-mask setup in static lists so any code can look it
 * up without a holder reference. Awake copies the inspector lists into the statics, and both
 * lookups fill a dictionary from that list on first use, so a holder must have woken first. Create
 * reshapes the inspector list into four entries numbered by position.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class EffectContainer
{
    public EffectType effectType;
    public List<SoundEnum> soundList;
    public string effectTypeName;
    public int index;
    public List<GameObject> effectList;
    public LayerMask castLayerMask;
}
[System.Serializable]
public class EffectEffectContainer
{
    public StatusEffect effectType;
    public List<GameObject> effectList;
}

public class EffectHolder : MonoBehaviour
{
    [SerializeField] public List<EffectContainer> EffectContainerListPreView = new();

    [SerializeField] public List<EffectEffectContainer> EffectEffectContainerListPreView = new();

    private static List<EffectContainer> _effectContainerList = new();
    private static List<EffectEffectContainer> _effectEffectContainerList = new();

    private static readonly Dictionary<EffectType, EffectContainer> EffectContainerDictionary = new();

    private void Awake()
    {
        // The count includes this object, so a holder loaded later finds two and destroys itself,
        // and the first holder's lists stay in the statics.
        if (FindObjectsByType<EffectHolder>(FindObjectsSortMode.InstanceID).Length > 1)
        {
            Destroy(gameObject);
            return;
        }
        DontDestroyOnLoad(this);
        _effectContainerList = EffectContainerListPreView;
        _effectEffectContainerList = EffectEffectContainerListPreView;
    }

    public static EffectContainer GetEffectContainer(EffectType effectType)
    {
        // Filled once from the list Awake stored; a duplicate effectType makes Add throw, and a
        // type with no container makes the indexer throw KeyNotFoundException.
        if (EffectContainerDictionary.Count == 0)
        {
            foreach (var container in _effectContainerList)
            {
                EffectContainerDictionary.Add(container.effectType, container);
            }
        }
        return EffectContainerDictionary[effectType];
    }

    /// <summary>
    /// As an iterator, the body, including the dictionary fill, runs only when the result is
    /// enumerated.
    /// </summary>
    public static IEnumerable<EffectContainer> GetEffectContainerByLayer(int layer)
    {
        if (EffectContainerDictionary.Count == 0)
        {
            foreach (var container in _effectContainerList)
            {
                EffectContainerDictionary.Add(container.effectType, container);
            }
        }
        foreach (var effectContainer in EffectContainerDictionary)
        {
            // Shift binds tighter than &, so this tests bit layer of the mask: layer 8 gives 1 <<
            // 8 = 256, which matches any mask containing layer 8.
            if ((1 << layer & (int)effectContainer.Value.castLayerMask) != 0)
            {
                yield return effectContainer.Value;
            }
        }
    }

    public void Create()
    {
        _effectContainerList = EffectContainerListPreView;
        // Pads with empty containers or trims from the end until there are exactly four; six
        // entries lose the last two.
        if (4 > EffectContainerListPreView.Count)
        {
            for (int i = EffectContainerListPreView.Count; i < 4; ++i)
            {
                EffectContainerListPreView.Add(new EffectContainer());
            }
        }

        if (4 < EffectContainerListPreView.Count)
        {
            for (int i = EffectContainerListPreView.Count; i > 4; --i)
            {
                EffectContainerListPreView.RemoveAt(EffectContainerListPreView.Count - 1);
            }
        }
        int index = 0;
        foreach (var effectContainer in EffectContainerListPreView)
        {
            // The position doubles as the enum value, so entry 2 gets (EffectType)2 and that
            // value's name.
            effectContainer.index = index++;
            effectContainer.effectType = (EffectType)effectContainer.index;
            effectContainer.effectTypeName = effectContainer.effectType.ToString();
            effectContainer.effectList ??= new List<GameObject>();
        }
        EffectContainerListPreView = _effectContainerList;
    }
}
