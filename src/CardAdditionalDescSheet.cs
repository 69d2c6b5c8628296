/*
 * Asset that stores a card's extra description as plain text fields.
 */
using UnityEngine;

public class CardAdditionalDescSheet : ScriptableObject
{
    public string descName;

    public string englishName;
    public string descColor;

    // 설명文 그거입니다
    public string description;
}
