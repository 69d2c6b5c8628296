/*
 * Keeps a shadow pointed along its parent's up axis, with that vector's y divided by the watch's
 * YRatio.
 */
using UnityEngine;

[ExecuteAlways]
public class MrFistShadow : MonoBehaviour
{
    [SerializeField] private MrFistWatch _mrFistWatch;
    
    private void LateUpdate()
    {
        var dir = transform.parent.up;
        dir.y /= _mrFistWatch.YRatio;

        transform.rotation = Quaternion.LookRotation(Vector3.forward, dir);
    }
}
