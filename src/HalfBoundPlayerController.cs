/*
 * Each frame, moves halfFollowTarget to a point between originTarget and the local player, for the
 * camera's HalfBoundPlayer mode. When the confiner's shape is a BoxCollider2D and a main camera
 * exists, the player's position across the box is mapped onto the range of camera centres that
 * keep the view inside the box. Otherwise the target lerps straight toward the player.
 * followWeight then blends from the origin to that point. This runs in edit mode too, and does
 * nothing until the references, the mode and a bounding shape are all set.
 */
using UnityEngine;
using UnityEngine.Serialization;

[ExecuteInEditMode]
public class HalfBoundPlayerController : MonoBehaviour
{
    [SerializeField] public Transform halfFollowTarget; 
    [SerializeField] private Transform originTarget;
    [SerializeField] private CinemachineCamera cinemachineCamera;
    [SerializeField] private CustomConfiner customConfiner;
    [SerializeField] public float followWeight = 1.0f; 
    
    [SerializeField] private Transform editorPlayer;
    
    private void Awake()
    {
    }

    private void LateUpdate()
    {
        if (halfFollowTarget == null || originTarget == null) return;
        
        if(cinemachineCamera.CameraSetting != MapCameraSetting.HalfBoundPlayer) return;
        
        if (PlayerManager.Local == null || PlayerManager.Local.Player == null) return;

        if (customConfiner == null || customConfiner.BoundingShape2D == null) return;

        var playerPos = PlayerManager.Local.Player.transform.position;

        var originPos = originTarget.position;

        if (customConfiner.BoundingShape2D is BoxCollider2D boxCollider)
        {
            Vector3 halfBoxSize = boxCollider.size * boxCollider.transform.lossyScale / 2;

            var center = boxCollider.transform.TransformPoint(boxCollider.offset);
            var min = center - halfBoxSize;
            var max = center + halfBoxSize;

            var activeCamera = Camera.main;
            if (activeCamera != null)
            {
                var orthographicSize = activeCamera.orthographicSize;
                var cameraWidth = orthographicSize * 2f * activeCamera.aspect;
                var cameraHeight = orthographicSize * 2f;
                var halfCameraSize = new Vector3(cameraWidth / 2f, cameraHeight / 2f, 0);

                var adjustedMin = min + halfCameraSize;
                var adjustedMax = max - halfCameraSize;

                float clampedX, clampedY;
                
                // When the view is about as wide as the box, that range collapses, so the origin's
                // x is used.
                if (Mathf.Abs(adjustedMax.x - adjustedMin.x) < 0.01f)
                {
                    clampedX = originPos.x;
                }
                else
                {
                    var blendX = Mathf.InverseLerp(min.x, max.x, playerPos.x);
                    // For a box from x 0 to 20, a view width of 10 and the player at x 15: blend
                    // is 0.75 and the camera range is 5 to 15, so x is 12.5.
                    clampedX = Mathf.Lerp(adjustedMin.x, adjustedMax.x, blendX);
                }

                if (Mathf.Abs(adjustedMax.y - adjustedMin.y) < 0.01f)
                {
                    clampedY = originPos.y;
                }
                else
                {
                    var blendY = Mathf.InverseLerp(min.y, max.y, playerPos.y);
                    clampedY = Mathf.Lerp(adjustedMin.y, adjustedMax.y, blendY);
                }

                var targetPos = new Vector3(clampedX, clampedY, halfFollowTarget.position.z);
                
                var finalPos = Vector3.Lerp(originPos, targetPos, followWeight);
                
                halfFollowTarget.position = finalPos;

                return;
            }
        }
        
        // Vector2.Lerp drops z, so on this path the target ends up at z 0.
        halfFollowTarget.position = Vector2.Lerp(originPos, playerPos, followWeight);
    }
}
