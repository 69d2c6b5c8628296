/*
 * Serializable pairing of a rank with its sprite frames and exp amount.
 */
using System;
using Data;
using UnityEngine;

[Serializable]
public class ExpSprite
{
    public ABCRank Rank;
    public Sprite[] Sprites;
    public int ExpAmount;
}
