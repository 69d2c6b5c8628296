/*
 * Tints the antenna sprites on all clients to show which AI behavior the player controller is
 * running, or an interrupt. The server picks the color from the behavior's type and sends it
 * through a client RPC. On non-server instances, both setters return without doing anything.
 */
using AI.PlayerControllerState;
using Mirror;
using UnityEngine;

public class VisualAntenna : VisualObject
{
    [SerializeField]
    private SpriteRenderer[] spriteRenderers;

    private static readonly Color CombatColor = new (1f, 0.3f, 0.3f, 1f);
    private static readonly Color GatheringColor = new (0.3f, 0.5f, 1f, 1f);
    private static readonly Color GrowthColor = new (0.3f, 1f, 0.4f, 1f);
    private static readonly Color TombReviveColor = new (1f, 0.9f, 0.3f, 1f);
    private static readonly Color InterruptColor = new (1f, 0.5f, 0f, 1f);

    public override void Awake()
    {
        base.Awake();
    }

    public void SetBehaviorColor(IAIBehavior behavior)
    {
        if (!NetworkServer.active)
            return;
        
        // Type patterns never match null, so a null behavior or any unlisted type reaches the
        // discard arm and throws ArgumentException.
        Color color = behavior switch
        {
            CombatBehavior => CombatColor,
            GatheringBehavior => GatheringColor,
            GrowthBehavior => GrowthColor,
            TombReviveBehavior => TombReviveColor,
            _ => throw new System.ArgumentException("Invalid behavior type", nameof(behavior))
        };
        
        RpcSetColor(color);
    }
    
    public void SetInterruptColor()
    {
        if (!NetworkServer.active)
            return;
        
        RpcSetColor(InterruptColor);
    }

    [ClientRpc]
    private void RpcSetColor(Color color)
    {
        // Null entries in the array are skipped, so one missing renderer does not stop the others
        // from being tinted.
        foreach (SpriteRenderer spriteRenderer in spriteRenderers)
        {
            if (spriteRenderer != null)
            {
                spriteRenderer.color = color;
            }
        }
    }

    #region Weaver
    public override bool Weaved() => true;
    #endregion
}
