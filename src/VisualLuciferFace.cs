/*
 * Client RPC fade for the attached sprite: it snaps to fromColor, then tweens to toColor over
 * duration with quadratic ease-in, caching the renderer lookup.
 */
using Mirror;
using UnityEngine;
using DG.Tweening;

public class VisualLuciferFace : VisualObject
{
    private SpriteRenderer _spriteRenderer;
    private SpriteRenderer SpriteRenderer => _spriteRenderer ??= GetComponent<SpriteRenderer>();
    
    [ClientRpc]
    public void RpcSetTweenAlpha(Color fromColor, Color toColor, float duration)
    {
        if (SpriteRenderer != null)
        {
            SpriteRenderer.color = fromColor;
            SpriteRenderer.DOColor(toColor, duration).SetEase(Ease.InQuad);
        }
    }
}
