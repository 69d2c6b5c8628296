using Cysharp.Threading.Tasks;
using Helpers;
using UnityEngine;

/// <summary>
/// Scales uniformly by the view width, so the child keeps its aspect. A view 17.78 wide gives scale
/// (17.78, 17.78, 1).
/// </summary>
public class ART_FitToScreenSizeWidth : MonoBehaviour
{
    Camera _camera;
    SpriteRenderer _circleWipe;

    void Start()
    {
        _circleWipe = GetComponentInChildren<SpriteRenderer>(true);
        UpdateSize();
        UpdateEventHelper.Create(OnUpdate, PlayerLoopTiming.LastPostLateUpdate);
    }

    void OnUpdate()
    {
        UpdateSize();
    }

    void OnEnable()
    {
        _camera = GetComponentInParent<Camera>();
        UpdateSize();
    }

    void UpdateSize()
    {
        // With no Camera in the parents, the scale stays untouched.
        if (_camera == null) return;

        // Calculate the minimum and maximum positions that can be seen by the camera.
        var min = _camera.ViewportToWorldPoint(Vector3.zero);
        var max = _camera.ViewportToWorldPoint(Vector3.one);

        // Calculate the width.
        var width = max.x - min.x;

        // Adjust the size of the object.
        transform.localScale = new Vector3(width, width, 1f);
    }
}
