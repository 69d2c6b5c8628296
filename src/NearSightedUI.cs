/*
 * Stretches this sprite to cover the view of a camera, preferring one on a parent and otherwise
 * Camera.main, and feeds a target's position to its material as _CenterPos. The size is recomputed
 * every frame at LastPreLateUpdate until the object is destroyed, while the center follows Target
 * in FixedUpdate. As a pooled object it fades in on spawn and fades out over half a second before
 * releasing itself.
 */
#nullable enable
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Helpers;
using UnityEngine;

public class NearSightedUI : MonoBehaviour, IPoolable
{
    #region Interface

    
    /// <summary>
    /// While unset, the shader center keeps its last value.
    /// </summary>
    public Transform? Target { private get; set; }

    #endregion

    private Camera? _camera;
    private SpriteRenderer _spriteRenderer;

    //멤버 변수
    private static readonly int CenterPos = Shader.PropertyToID("_CenterPos");
    private static readonly int Radius  = Shader.PropertyToID("_CircleRadius");

    private void Awake()
    {
        _spriteRenderer = GetComponent<SpriteRenderer>();

        _camera = GetComponentInParent<Camera>();
        if (!_camera)
        {
            _camera = Camera.main;
        }

        _ = UpdateEventHelper.Create(
            OnUpdate,
            PlayerLoopTiming.LastPreLateUpdate,
            destroyCancellationToken
        );
    }
    
    private void OnUpdate() => UpdateSize();
    
    private void UpdateCenterPos()
    {
        if (!_camera) return;
        if (!Target) return;
        // Renderer.material gives this renderer its own material instance, so other users of the
        // shared material are untouched.
        _spriteRenderer.material.SetVector(CenterPos, Target.position);
    }  
    
    private void FixedUpdate() => UpdateCenterPos(); 

    private void UpdateSize()
    {
        if (!_camera) 
            return;
        
        
        // The world width and height between the viewport corners become the scale. For example,
        // an orthographic camera of size 5 at 16:9 gives about (17.78, 10, 1), so a sprite one
        // world unit across fills the view.
        var cameraWorldCornerBottomLeft = _camera.ViewportToWorldPoint(new Vector3(0, 0, 0));
        var cameraWorldCornerTopRight = _camera.ViewportToWorldPoint(new Vector3(1, 1, 1));

        //width, height 넓히기
        var width = cameraWorldCornerTopRight.x - cameraWorldCornerBottomLeft.x;
        var height = cameraWorldCornerTopRight.y - cameraWorldCornerBottomLeft.y;

        
        transform.localScale = new Vector3(width, height, 1);
    }

    public void OnSpawned()
    {
        _spriteRenderer.DOFade(1, 0.5f).From(0);
    }

    public void OnDespawned()
    {
        // Release happens only after the fade finishes, so the object stays visible while fading.
        _spriteRenderer.DOFade(0, 0.5f).OnComplete(() =>
        {
            PoolManager.Release(this);
        });
    }
}
