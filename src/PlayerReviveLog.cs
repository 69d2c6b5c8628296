/*
 * Produces a localized revive message naming the player by id, with a fallback label when the
 * player is unknown.
 */
using CyvaVan.Util;
using MemoryPack;

[MemoryPackable]
public partial struct PlayerReviveLog : INetworkString
{
    public int PlayerId;
    public string GetString()
    {
        var player = PlayerManager.GetPlayer(PlayerId);
        return LanguageManager.Text("Script_PlayerRevive").Format(
            player == null ? "Unknown Player" : player.ColoredUsername
        );
    }
}
