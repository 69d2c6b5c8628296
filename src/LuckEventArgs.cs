/*
 * Carries a player and a chance value as mutable event arguments.
 */
using System;
using CyvaVan.Util;

public class LuckEventArgs : EventArgs
{
    public LuckEventArgs(Player player, float chance)
    {
        Player = player;
        Chance = chance;
    }

    public Player Player { get; set; }
    public float Chance { get; set; }
    
}
