using System;
using UnityEngine;

/// <summary>
/// A coloured glow around a sprite, drawn by the sprite's shader from _AuraColor (alpha 0 is no
/// glow). SpriteAura glows its own renderer; TargetSpriteAura lends its glow to another renderer
/// (the item in hand) and clears it when moved or reset.
/// </summary>
public class SpriteAura : MonoBehaviour
{
    protected static readonly int AuraColor = Shader.PropertyToID("_AuraColor");

    [SerializeField] private SpriteRenderer spriteRenderer;
    private readonly MaterialPropertyBlock _block = new();

    public bool IsAura { get; private set; }
    public Color Color { get; private set; }

    public void SetAura(bool isAura, Color color)
    {
        IsAura = isAura;
        Color = isAura ? color : Color.clear;
        if (!spriteRenderer) spriteRenderer = GetComponent<SpriteRenderer>();
        Apply(spriteRenderer, Color, _block);
    }

    protected static void Apply(Renderer renderer, Color color, MaterialPropertyBlock block)
    {
        if (!renderer) return;
        renderer.GetPropertyBlock(block);
        block.SetColor(AuraColor, color);
        renderer.SetPropertyBlock(block);
    }
}

public class TargetSpriteAura : SpriteAura
{
    [SerializeField] private Color auraColor = Color.white;
    private readonly MaterialPropertyBlock _targetBlock = new();
    private SpriteRenderer _target;

    /// <summary>Raised with the renderer that lost the glow, after it is cleared.</summary>
    public event Action<SpriteRenderer> OnAfterAuraCleared;

    public void SetTargetSpriteRenderer(SpriteRenderer target)
    {
        if (_target == target) return;
        ResetSpriteRenderer();
        _target = target;
        Apply(target, auraColor, _targetBlock);
    }

    public void ResetSpriteRenderer()
    {
        if (!_target) return;
        var previous = _target;
        _target = null;
        Apply(previous, Color.clear, _targetBlock);
        OnAfterAuraCleared?.Invoke(previous);
    }
}
