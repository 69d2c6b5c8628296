/*
 * Fades a full-screen mind-control overlay in on enable, and fades it out and returns it to the
 * pool on Remove. Two sprites' materials have their _Progress float driven from 0 to 1, and a
 * third sprite's alpha goes to 0.6 over _startDuration. Remove runs the reverse over _endDuration.
 * UpdateSize scales the object to the largest 16:9 rectangle that fits the camera view.
 */
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using UnityEngine;

public class MindControlCameraEffect : ART_FitToScreenSize
{
    [SerializeField] private SpriteRenderer spriteRenderer;
    [SerializeField] private SpriteRenderer spriteRenderer2;
    [SerializeField] private SpriteRenderer spriteRenderer3;
    
    private Material _material;
    private Material _material2;
    
    private static readonly int Progress = Shader.PropertyToID("_Progress");

    private void Awake()
    {
        // Reading .material gives this renderer its own material instance, so animating _Progress
        // does not change other renderers that share the asset.
        _material = spriteRenderer.material;
        _material2 = spriteRenderer2.material;
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        
        LMotion.Create(0f, 1, _startDuration)
            .BindToMaterialFloat(_material, Progress);
        LMotion.Create(0f, 1, _startDuration)
            .BindToMaterialFloat(_material2, Progress);
        LMotion.Create(0f, .6f, _startDuration)
            .BindToColorA(spriteRenderer3);
    }

    [SerializeField] private float _startDuration = 0.8f; 
    [SerializeField] private float _endDuration = 0.5f; 
    public void Remove()
    {
        async UniTaskVoid WaitAsync()
        {
            LMotion.Create(.6f, 0f, _endDuration)
                .BindToColorA(spriteRenderer3);
            LMotion.Create(1, 0f, _endDuration)
                .BindToMaterialFloat(_material, Progress);
           
            // Only the last motion is awaited, because all three share _endDuration and finish
            // together before the object goes back to the pool.
            await LMotion.Create(1f, 0f, _endDuration)
                .BindToMaterialFloat(_material2, Progress);
            
            PoolManager.Release(gameObject);
        }
        
        WaitAsync().Forget();
    }

    protected override void LateUpdate(){}

    protected override void UpdateSize()
    {
        if (Camera == null)
        {
            return;
        }
        // Unity's overloaded equality makes this true once the object has been destroyed.
        if (this == null)
        {
            return;
        }

        Vector3 bottomLeft = Camera.ViewportToWorldPoint(Vector3.zero);
        Vector3 topRight = Camera.ViewportToWorldPoint(Vector3.one);
        float screenWidth = topRight.x - bottomLeft.x;
        float screenHeight = topRight.y - bottomLeft.y;
        
        const float targetAspect = 16f / 9f;
        float width, height;
        // A 32x10 view (3.2 > 1.78) gives height 10 and width 17.78. A 16x12 view gives width 16
        // and height 9. Either way the rectangle stays inside the view.
        if (screenWidth / screenHeight > targetAspect)
        {
            height = screenHeight;
            width = height * targetAspect;
        }
        else
        {
            width = screenWidth;
            height = width / targetAspect;
        }

        transform.localScale = new Vector3(width, height, 1);
    }
}
