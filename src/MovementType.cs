/*
 * Three movement shapes. Linear, ordinal zero, is the default value.
 */
using UnityEngine;

public enum MovementType
{
    Linear,
    Circle,
    Rectangle
}
