/*
 * Throws toward a point. By default, jump height is 0.3, speed is 8, spin is on and padding is
 * zero.
 */
using UnityEngine;

public interface IThrower
{
    void ThrowToPoint(Vector3 targetPosition, float jumpHeight = 0.3f, float throwSpeed = 8f, bool isSpin = true, float padding = 0);
}
