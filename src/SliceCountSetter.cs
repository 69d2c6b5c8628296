/*
 * Each LateUpdate, in the editor as well, writes per-renderer shader values through a
 * MaterialPropertyBlock: the sprite texture, a slice count parsed from the sprite name, a progress
 * value from the height above a ground transform, and optionally a rotation. The block leaves the
 * shared material itself unchanged.
 */
using UnityEngine;

[ExecuteAlways]
public class SliceCountSetter : MonoBehaviour
{
    [SerializeField] private float _scale = 1;
    [SerializeField] private Transform _groundTransform;
    [SerializeField] private bool _groundMode = true;
    [SerializeField] private float _offset = 0f;

    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int Progress = Shader.PropertyToID("_Progress");
    private static readonly int CurrentTextureCount = Shader.PropertyToID("_CurrentTextureCount");
    private static readonly int Rotation = Shader.PropertyToID("_Rotation");

    private MaterialPropertyBlock _propertyBlock;
    private SpriteRenderer _spriteRenderer;

    private void Awake()
    {
        _propertyBlock = new MaterialPropertyBlock();
    }

    public void LateUpdate()
    {
        SetSliceCount();
    }
    
    private void SetSliceCount()
    {
        if (_spriteRenderer == null)
            _spriteRenderer = GetComponent<SpriteRenderer>();

        // Recreates the block if Awake has not produced one.
        if (_propertyBlock == null)
            _propertyBlock = new MaterialPropertyBlock();

        if (_spriteRenderer == null) return;

        // Reading the current block first keeps any other properties already set on this renderer.
        _spriteRenderer.GetPropertyBlock(_propertyBlock);

        if (_spriteRenderer.sprite != null)
        {
            // The count is the number after the last underscore; for example "rock_3" gives 3, and
            // "rock" gives 0 because parsing fails.
            var parts = _spriteRenderer.sprite.name.Split('_');
            int currentTextureCount;
            currentTextureCount = parts.Length >= 1 && int.TryParse(parts[^1], out var count) ? count : 0;

            _propertyBlock.SetTexture(MainTex, _spriteRenderer.sprite.texture);

            if (_groundTransform != null)
            {
                // With _scale 1 and _offset 0, ground 0.4 below this object gives -0.4, negated
                // and clamped to 0.4; ground above it clamps to 0.
                var currentValue = _groundTransform.position.y - transform.position.y;
                currentValue = currentValue * _scale + _offset;
                currentValue = Mathf.Clamp(-currentValue, 0, 1);
                _propertyBlock.SetFloat(Progress, currentValue);
            }

            _propertyBlock.SetFloat(CurrentTextureCount, currentTextureCount);

            if (_groundMode)
                _propertyBlock.SetFloat(Rotation, 180 - transform.eulerAngles.z);

            _spriteRenderer.SetPropertyBlock(_propertyBlock);
        }
    }
}
