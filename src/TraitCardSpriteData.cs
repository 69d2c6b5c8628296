/*
 * Groups per-rank card sprites into a lookup table that is built when the asset is enabled,
 * alongside one backplate sprite shared by all ranks.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// TraitCardに使われるすべてのスプライトを管理するクラス
/// </summary>
[CreateAssetMenu(fileName = "TraitCardSpriteData", menuName = "ScriptableObjects/TraitCardSpriteData", order = 1)]
public class TraitCardSpriteData : ScriptableObject
{
    [SerializeField] TraitCardSprite[] traitCardSprites;
    [SerializeField] Sprite backplateSprite;

    private readonly Dictionary<Data.Rank, TraitCardSprite> _traitCardSpriteDictionary = new();

    private void OnEnable()
    {
        if (traitCardSprites == null) return;

        foreach (TraitCardSprite traitCardSprite in traitCardSprites)
        {
            // Add throws if two entries share the same rank.
            _traitCardSpriteDictionary.Add(traitCardSprite.rank, traitCardSprite);
        }
    }

    /// <summary>
    /// The indexer throws KeyNotFoundException when a rank has no entry.
    /// </summary>
    public Sprite GetDescriptionSprite(Data.Rank rank) => _traitCardSpriteDictionary[rank].descriptionSprite;
    public Sprite GetBackgroundSprite(Data.Rank rank) => _traitCardSpriteDictionary[rank].backgroundSprite;
    public Sprite GetDecorationSprite(Data.Rank rank) => _traitCardSpriteDictionary[rank].decorationSprite;

    public Sprite GetBackplateSprite() => backplateSprite;
}
