/*
 * Networked base for player visuals. Awake finds the Player on this object or a parent, and
 * subclasses rely on it.
 */
using Mirror;
using UnityEngine;

public class VisualObject : NetworkBehaviour
{
    [HideInInspector]
    public    Player Player;
    public virtual void Awake()
    {
        Player = GetComponentInParent<Player>();
    }

    #region Weaver

    public override bool Weaved()
    {
        return true;
    }

    #endregion
}
