/*
 * Pulls a joint-linked body back toward its connected body whenever an outside caller ticks
 * OnFixedUpdate; Reset zeroes its motion.
 */
using UnityEngine;

public class MaceElement : MonoBehaviour
{
    [SerializeField]
    private float maxDistance = 1f;
    
    private DistanceJoint2D _distanceJoint;
    
    private void Awake()
    {
        _distanceJoint = GetComponent<DistanceJoint2D>();
    }

    public void OnFixedUpdate()
    {
        Vector2 connectedBodyPos = _distanceJoint.connectedBody.position;
        Vector2 myPos = transform.position;

        // Past maxDistance, each tick adds one unit of velocity toward the connected body; at 1.5
        // units apart with maxDistance 1, the velocity gains a vector of length 1.
        if ((connectedBodyPos - myPos).magnitude > maxDistance)
        {
            _distanceJoint.attachedRigidbody.linearVelocity += (connectedBodyPos - myPos).normalized;
        }
    }

    public void Reset()
    {
        _distanceJoint.attachedRigidbody.linearVelocity = Vector2.zero;
        _distanceJoint.attachedRigidbody.angularVelocity = 0f;
    }
}
