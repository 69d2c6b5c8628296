/*
 * Scales this object so it spans the whole view of the parent camera, and drives the alpha of
 * every child sprite from the lighting curve. The camera is looked up on enable. The size is
 * recomputed at Start, on enable and every frame at LastPostLateUpdate through UpdateEventHelper.
 */
using Cysharp.Threading.Tasks;
using Helpers;
using UnityEngine;

public class ART_FitToScreenSize : MonoBehaviour
{
    private SpriteRenderer[] _vignettes;
    [HideInInspector] public float SizeMultiplier = 1f;
    protected Camera Camera;

    protected virtual void Start()
    {
        _vignettes = GetComponentsInChildren<SpriteRenderer>(true);
        UpdateSize();
        // Resizing after LateUpdate picks up camera size or aspect changes made earlier in the
        // same frame.
        UpdateEventHelper.Create(OnUpdate, PlayerLoopTiming.LastPostLateUpdate);
    }

    protected void OnUpdate()
    {
        UpdateSize();
    }

    protected virtual void OnEnable()
    {
        Camera = GetComponentInParent<Camera>();
        UpdateSize();
    }

    protected virtual void LateUpdate()
    {
        // The vignette alpha follows LightingManager's curve only while both managers exist;
        // otherwise the sprites keep their current alpha.
        if (!DayCycleManager.IsExist) return;
        if (!LightingManager.IsExist) return;
        var curveValue = LightingManager.Instance.CurveValue;
        foreach (var sprite in _vignettes)
        {
            var c = sprite.color;
            c.a = curveValue;
            sprite.color = c;
        }
    }

    protected virtual void UpdateSize()
    {
        if (Camera == null) return;
        // Unity's overloaded equality makes this true once the component is destroyed, so a late
        // callback does nothing.
        if (this == null) return;
        // Calculate the minimum and maximum positions that can be seen by the camera.
        var min = Camera.ViewportToWorldPoint(Vector3.zero);
        var max = Camera.ViewportToWorldPoint(Vector3.one);

        // Calculate the width and height.
        var width = max.x - min.x;
        // For example, an orthographic camera of size 5 at 16:9 gives height 10 and width about
        // 17.78, so a multiplier of 1 scales a 1x1 unit sprite to exactly cover the view.
        var height = max.y - min.y;

        // Adjust the size of the object.
        transform.localScale = new Vector3(width * SizeMultiplier, height * SizeMultiplier, 1f);
    }
}
