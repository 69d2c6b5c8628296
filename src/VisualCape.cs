/*
 * Cape visual whose animation speed follows the parent player's move speed, and whose sprites can
 * be tinted a solid color or switched to a rainbow shader mode. Awake subscribes to speed changes
 * and records the base speed once, so animation always plays relative to that baseline. Color and
 * rainbow can be applied locally or sent to all clients through RPCs.
 */
using Mirror;
using UnityEngine;

public class VisualCape : VisualObject
{
    private Animator _animator;
    private float _baseMoveSpeed;
    private float _moveSpeed;
    private static readonly int MoveAnimationSpeedHash = Animator.StringToHash("MoveAnimationSpeed");
    private static readonly int IsHaveTraitHash = Shader.PropertyToID("_IsHaveTrait");

    public override void Awake()
    {
        base.Awake();
        _animator = GetComponent<Animator>();
        Player.Stat.MoveSpeed.OnValueChanged += (_, _) => { ApplyMoveSpeed(); };
        // The baseline is read only once, here, so later changes to the base value do not shift
        // the ratio.
        _baseMoveSpeed = Player.Stat.MoveSpeed.BaseValue;
        ApplyMoveSpeed();
    }

    private void ApplyMoveSpeed()
    {
        // Ratio to the base speed: base 4 and current 6 give 1.5x animation. A 0/0 ratio yields
        // NaN, which is forced to 0.
        _moveSpeed = Player.Stat.MoveSpeed.Value / _baseMoveSpeed;
        if (float.IsNaN(_moveSpeed)) _moveSpeed = 0;

        // Skipped while the animator is missing, inactive or has no controller.
        if (_animator && _animator.isActiveAndEnabled && _animator.runtimeAnimatorController != null)
        {
            _animator.SetFloat(MoveAnimationSpeedHash, _moveSpeed);
        }
    }

    public void SetColor(Color color)
    {
        // Inactive child renderers are included, so hidden parts also pick up the color.
        SpriteRenderer[] visuals = GetComponentsInChildren<SpriteRenderer>(true);

        // One property block is reused for every renderer; reading each renderer's block first
        // keeps its other per-renderer values.
        MaterialPropertyBlock mpb = new MaterialPropertyBlock();
        foreach (SpriteRenderer spriteRenderer in visuals)
        {
            spriteRenderer.color = color;
            
            spriteRenderer.GetPropertyBlock(mpb);
            mpb.SetFloat(IsHaveTraitHash , 0f);
            spriteRenderer.SetPropertyBlock(mpb);
        }
    }

    [ClientRpc]
    public void RpcSetColor(Color color) => SetColor(color);

    public void SetRainbow()
    {
        // Mirrors SetColor: tint reset to white and _IsHaveTrait set to 1 instead of 0.
        SpriteRenderer[] visuals = GetComponentsInChildren<SpriteRenderer>(true);

        MaterialPropertyBlock mpb = new MaterialPropertyBlock();
        foreach (SpriteRenderer renderer in visuals)
        {
            renderer.color = Color.white;

            renderer.GetPropertyBlock(mpb);
            mpb.SetFloat(IsHaveTraitHash, 1f);
            renderer.SetPropertyBlock(mpb);
        }
    }

    [ClientRpc]
    public void RpcSetRainbow() => SetRainbow();

    #region Weaver
    public override bool Weaved() => true;
    #endregion
}
