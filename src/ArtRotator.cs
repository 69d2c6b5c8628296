/*
 * Spins the chosen local axes at rotateSpeed degrees per second and restores the starting angles
 * on disable.
 */
using UnityEngine;

public class ArtRotator : MonoBehaviour
{
    public bool x;
    public bool y;
    public bool z;
    /// <summary>
    /// The accumulated angle is kept here and not read back from the transform, so re-derived Euler
    /// values cannot disturb it.
    /// </summary>
    Vector3 angle;
    public float rotateSpeed;
    Vector3 initialAngle;

    void Awake()
    {
        initialAngle = transform.localEulerAngles;
        angle = initialAngle;
    }

    private void OnDisable()
    {
        transform.localEulerAngles = initialAngle;
        angle = initialAngle;
    }

    private void LateUpdate()
    {
        Vector3 prevAngle = angle;
        // For example, a speed of 90 at a delta of 0.02 s adds 1.8 degrees per frame to each
        // chosen axis.
        float add = Time.deltaTime * rotateSpeed;
        if (x)
        {
            angle.x += add;
        }
        if (y)
        {
            angle.y += add;
        }
        if (z)
        {
            angle.z += add;
        }
        if (prevAngle != angle)
        {
            transform.localEulerAngles = angle;
        }
    }
}
