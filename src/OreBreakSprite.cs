/*
 * A serializable set of sprite and icon tied to a break hit-point value.
 */
using UnityEngine;

[System.Serializable]
public class OreBreakSprite
{
    public int breakHp;
    public Sprite breakSprite;
    public Sprite breakIcon;
}
