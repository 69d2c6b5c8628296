/*
 * Each LateUpdate undoes the offsets it applied last frame, snaps the chosen world axes to the
 * follow target, reapplies the offset plus the relative offset captured in Awake, and can clear
 * rotation. The secondpass flag skips the undo on the first frame, when nothing has been applied
 * yet. With fixedHeight, the current world y is taken off the local y.
 */
using UnityEngine;

public class ArtPosition : MonoBehaviour {

    public Transform followTarget;
    public Vector3 offset;

    public bool moveX, moveY, moveZ;
    public bool fixRotation;
    public bool relativeFollow;
    public bool fixedHeight;

    /// <summary>
    /// The local-space gap to the target as it was in Awake; it is used only with relativeFollow.
    /// </summary>
    Vector3 relativeOffset;
    bool secondpass;

    private void Awake() {
        if(followTarget != null) {
            relativeOffset = transform.localPosition - followTarget.localPosition;
        }
        secondpass = false;
    }

    private void LateUpdate() {
        TransformInitialize();
        SnapMovement();
        Offset();
        RotationFix();
    }

    void TransformInitialize() {
        // Without this undo, an offset of (0,1,0) would climb one unit every frame.
        if(secondpass) {
            Vector3 pos = transform.localPosition;
            pos -= offset;
            
            if (relativeFollow && followTarget != null) {
                pos -= relativeOffset;
            }

            if(transform.localPosition != pos) {
                transform.localPosition = pos;
            }
        }
    }

    void SnapMovement() {
        if(followTarget != null) {
            Vector3 snapPos = transform.position;
            Vector3 targetPos = followTarget.position;

            if(moveX) {
                snapPos.x = targetPos.x;
            }
            if(moveY) {
                snapPos.y = targetPos.y;
            }
            if(moveZ) {
                snapPos.z = targetPos.z;
            }

            // Writes only on a change, which avoids needless transform updates.
            if(transform.position != snapPos) {
                transform.position = snapPos;
            }
        }
    }

    void Offset() {
        Vector3 pos = transform.localPosition + offset;

        if (fixedHeight) {
            // Under an untransformed parent, world y 3 with offset.y 0.5 gives 3 + 0.5 − 3 = 0.5.
            pos.y -= transform.position.y;
        }

        if (relativeFollow && followTarget != null) {
            pos += relativeOffset;
        }

        if(transform.localPosition != pos) {
            transform.localPosition = pos;
        }

        if(!secondpass) {
            // From the next frame on, TransformInitialize removes what Offset added.
            secondpass = true;
        }
    }

    void RotationFix() {
        if (fixRotation) {
            transform.rotation = Quaternion.identity;
        }
    }
}
