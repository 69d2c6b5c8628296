/*
 * Rolls the player, or does nothing when it has no PlayerRoll.
 */
using UnityEngine;

public static class PlayerControllerExtensions
{
    public static void Roll(this PlayerController playerController)
    {
        playerController.PlayerRoll?.Roll();
    }
}
