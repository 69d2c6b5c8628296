/*
 * Keeps an ordered list of skin assets; when isMain is checked, editor validation rewrites each
 * skin's skinIndex to its position in that list.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "PlayerSkinList", menuName = "SO/PlayerSkinList", order = 1)]
public class PlayerSkinListSO : ScriptableObject
{
    [SerializeField]
    private bool isMain;

    public List<PlayerSkinSO> playerSkinList = new();

    private void OnValidate()
    {
        if (!isMain)
        {
            return;
        }

        foreach (PlayerSkinSO skin in playerSkinList)
        {
            // IndexOf returns the first match, so an asset listed twice keeps the index of its
            // first slot.
            skin.skinIndex = playerSkinList.IndexOf(skin);
        }
    }
}
