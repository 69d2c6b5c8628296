using UnityEngine;

/// <summary>
/// The hover outline of an item's sprite, drawn by the sprite's shader from _OutlineEnabled
/// (1 shown, 0 hidden).
/// </summary>
[RequireComponent(typeof(SpriteRenderer))]
public class Outline : MonoBehaviour
{
    private static readonly int OutlineEnabled = Shader.PropertyToID("_OutlineEnabled");

    private readonly MaterialPropertyBlock _block = new();
    private SpriteRenderer _spriteRenderer;

    public bool IsOutlined { get; private set; }

    public void SetOutline(bool isOutline)
    {
        IsOutlined = isOutline;
        if (!_spriteRenderer) _spriteRenderer = GetComponent<SpriteRenderer>();
        _spriteRenderer.GetPropertyBlock(_block);
        _block.SetFloat(OutlineEnabled, isOutline ? 1f : 0f);
        _spriteRenderer.SetPropertyBlock(_block);
    }
}
