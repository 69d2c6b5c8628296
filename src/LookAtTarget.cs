/*
 * Each frame rotates this object about the z axis to face a stored target, and shows its child
 * sprite only while a target is set.
 */
using UnityEngine;

public class LookAtTarget : MonoBehaviour
{
    SpriteRenderer spriteRenderer;
    Transform target;

    void Awake()
    {
        this.spriteRenderer = GetComponentInChildren<SpriteRenderer>();
    }

    void Update()
    {
        if (this.target != null)
        {
            var vec = this.target.position - this.transform.position;
            var angle = Mathf.Atan2(vec.y, vec.x) * Mathf.Rad2Deg;
            // With positive x scale, an extra -180 degrees is added, so a target straight to the
            // right gives angle 0 and a rotation of -180.
            this.transform.rotation = Quaternion.AngleAxis(angle, Vector3.forward) * Quaternion.Euler(0, 0, this.transform.lossyScale.x <= 0 ? 0 : -180);
        }
    }

    public void SetTarget(Transform target)
    {
        this.target = target;
        // Relies on Awake having already found the child renderer.
        this.spriteRenderer.enabled = target != null;
    }
}
