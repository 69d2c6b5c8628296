/*
 * Moves toward targetPosition at speed units per second while turning about z at rotateSpeed
 * degrees per second. Once within 0.5 units, it calls OnArrived and resets its rotation, and it
 * does so every frame while it stays there.
 */
using System;
using UnityEngine;

public class Thrown : MonoBehaviour
{
    public Vector3 targetPosition;
    public float speed;
    public float rotateSpeed;
    public Action OnArrived;

    private void Update()
    {
        // When the distance left is less than one frame's step, the object snaps to the target.
        if (Vector3.Distance(transform.position, targetPosition) < speed * Time.deltaTime)
        {
            transform.position = targetPosition;
        }
        else
        {
            transform.position = Vector3.MoveTowards(transform.position, targetPosition, speed * Time.deltaTime);
        }

        transform.Rotate(Vector3.forward, rotateSpeed * Time.deltaTime);
        if (Vector3.Distance(transform.position, targetPosition) < 0.5f)
        {
            Arrived();
        }
    }

    private void Arrived()
    {
        OnArrived?.Invoke();
        transform.rotation = Quaternion.identity;
    }
}
