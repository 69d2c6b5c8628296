/*
 * Recolors this object's chain sprite on every client through an RPC, caching the SpriteRenderer
 * on first use.
 */
using Mirror;
using UnityEngine;

public class VisualChained : VisualObject
{
    private SpriteRenderer _spriteRenderer;
    private SpriteRenderer SpriteRenderer => _spriteRenderer ??= GetComponent<SpriteRenderer>();

    [ClientRpc]
    public void RpcSetChainColor(Color color)
    {
        // Does nothing if the object has no SpriteRenderer.
        if(SpriteRenderer != null)
        {
            SpriteRenderer.color = color;
        }
    }

    #region Weaver
    public override bool Weaved() => true;
    #endregion
}
