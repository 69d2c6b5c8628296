/*
 * Serializable Transform reference with a two-dimensional offset.
 */
using UnityEngine;

[System.Serializable]
public struct ObjectBound
{
    public Transform transform;
    public Vector2 offset;
}
