/*
 * Two MemoryPack-serializable log entries, each holding a player id, a color string and a trait
 * key. GetString looks up the player and fills the text for a fixed key with the player's colored
 * name, the color and the trait text.
 */
using Mirror;
using UnityEngine;
using CyvaVan.Util;
using MemoryPack;
using UnityEngine.Pool;
using Utils;

namespace Traits
{
    [MemoryPackable]
    public partial struct FindTraitLog : INetworkString
    {
        public int PlayerId;
        public string Color;
        public string TraitName;

        public string GetString()
        {
            var player = PlayerManager.GetPlayer(PlayerId);
            // If no player matches PlayerId, the entry yields an empty string instead of
            // formatting.
            if (!player)
            {
                return string.Empty;
            }
            
            // Only TraitName is passed through Text(); Color is inserted unchanged, after the
            // username.
            return "Script_FindTrait".Text().Format(player.ColoredUsername, Color, TraitName.Text());
        }
    }

    [MemoryPackable]
    public partial struct EarnTraitLog : INetworkString
    {
        public int PlayerId;
        public string Color;
        public string TraitName;

        public string GetString()
        {
            var player = PlayerManager.GetPlayer(PlayerId);
            if (!player)
            {
                return string.Empty;
            }
            
            return "Script_EarnTrait".Text().Format(player.ColoredUsername, Color, TraitName.Text());
        }
    }
}
