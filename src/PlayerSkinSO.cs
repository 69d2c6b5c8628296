/*
 * Data asset for one player skin; skinIndex is overwritten by the main PlayerSkinListSO list.
 */
using UnityEngine;

[System.Serializable]
[CreateAssetMenu(fileName = "PlayerSkin", menuName = "SO/PlayerSkin", order = 0)]
public class PlayerSkinSO : ScriptableObject
{
    public string skinName;
    public string skinDescription;
    public int    skinIndex;

    public Sprite playerColorSprite;
    public Sprite playerSkinSprite;
}
