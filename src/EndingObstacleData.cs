/*
 * Serializable settings for a falling ending obstacle: fall speed, sprite and horizontal velocity.
 */
using UnityEngine;

[System.Serializable]
public struct EndingObstacleData
{
    public float FallSpeed;
    public Sprite Sprite;
    public float XVelocity;
}
