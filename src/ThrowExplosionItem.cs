/*
 * Triggers this item's explosion as soon as it lands, after the base grounded handling has run.
 */
using Mirror;
using UnityEngine;

public class ThrowExplosionItem : ItemEventBehaviour
{
    [SerializeField]
    private ExplosionHandle explosionHandle;

    protected override void OnGrounded(object sender, ItemEventArgs e)
    {
        base.OnGrounded(sender, e);
        
        explosionHandle.CmdExplosion(Item);
    }

    public override bool Weaved() => true;
}
