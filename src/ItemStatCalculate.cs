/*
 * Serializable pair of a float value and its ValueModifyType.
 */
using Items;
using UnityEngine;

[System.Serializable]
public struct ItemStatCalculate
{
    public float value;
    public ValueModifyType valueType;
}
