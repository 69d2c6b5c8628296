/*
 * Drives a shader's _Progress value from how large a target transform currently is. Awake gives
 * this renderer its own material copy, Update writes the progress each frame, and OnDestroy
 * destroys the copy.
 */
using UnityEngine;

public class EaterOutlineSizeControl : MonoBehaviour
{
    [SerializeField] private float _baseSize = 1f;
    [SerializeField] private float _maxSize = 1.5f;
    [SerializeField] private Transform _targetTransform;

    private static readonly int ProgressHash = Shader.PropertyToID("_Progress");
    private SpriteRenderer _spriteRenderer;
    private Material _materialCopy;

    void Awake()
    {
        _spriteRenderer = GetComponent<SpriteRenderer>();
        if (_spriteRenderer != null && _spriteRenderer.sharedMaterial != null)
        {
            // 머티리얼 인스턴스 복제 (원본 손상 방지)
            _materialCopy = new Material(_spriteRenderer.sharedMaterial);
            _spriteRenderer.material = _materialCopy;
        }
    }

    void Update()
    {
        if (_spriteRenderer == null || _materialCopy == null) return;

        // lossyScale에서 절댓값을 취하는 방식은 유지하되, 최대한 성긴 계산을 위해 max 사용
        Vector3 targetScale = (_targetTransform != null ? _targetTransform : transform).lossyScale;
        float size = Mathf.Max(Mathf.Abs(targetScale.x), Mathf.Abs(targetScale.y));
        
        // InverseLerp clamps to 0..1: with the defaults 1 and 1.5, a size of 1.25 gives 0.5 and
        // anything at or below 1 gives 0.
        float progress = Mathf.InverseLerp(_baseSize, _maxSize, size);

        _materialCopy.SetFloat(ProgressHash, progress);
    }

    void OnDestroy()
    {
        if (_materialCopy != null)
        {
            DestroyImmediate(_materialCopy);
        }
    }
}
