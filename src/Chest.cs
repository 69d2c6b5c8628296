/*
 * Keeps the rarity rank given to Init; rank C until Init runs.
 */
using UnityEngine;
using UnityEngine.UI;

public class Chest : MonoBehaviour
{
    public void Init(Items.RankType statsDropBoxRarity)
    {
        _rarityType = statsDropBoxRarity;
    }

    private Items.RankType _rarityType = Items.RankType.C;
}
