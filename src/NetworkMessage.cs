/*
 * Four MemoryPack-serializable ping log messages carry player ids and trait text, and each turns
 * them into a localized chat line through INetworkString.GetString. Each GetString looks up its
 * players with PlayerManager and fills a LanguageManager template with their colored usernames. It
 * returns an empty string if any referenced player cannot be found. The trait messages also pass
 * the trait color prefixed with '#', and a trait name that is itself a language key.
 */
using CyvaVan.Util;
using MemoryPack;

//--- 핑 시스템 메시지들
[MemoryPackable]
public partial struct PingLog : INetworkString
{
    public int PlayerId;
    public string GetString()
    {
        var player = PlayerManager.GetPlayer(PlayerId);
        if (player == null) return string.Empty;

        return LanguageManager.Text("Script_Attention").Format(player.ColoredUsername);
    }
}

[MemoryPackable]
public partial struct PingLocalTraitTempLog : INetworkString
{
    public int PlayerId;
    public string TraitColor;
    public string TraitName;
    public string GetString()
    {
        var player = PlayerManager.GetPlayer(PlayerId);
        if (player == null) return string.Empty;

        // TraitName is looked up with LanguageManager before formatting, so it must hold a
        // language key, not display text; the outer interpolation only wraps the already formatted
        // string.
        return $"{LanguageManager.Text("Script_HoldingTrait").Format( player.ColoredUsername, $"#{TraitColor}", LanguageManager.Text(TraitName))}";
    }
}

[MemoryPackable]
public partial struct PingLocalTraitPermanentLog : INetworkString
{
    public int PlayerId;
    public string TraitColor;
    public string TraitName;
    public string GetString()
    {
        var player = PlayerManager.GetPlayer(PlayerId);
        if (player == null) return string.Empty;

        return $"{LanguageManager.Text("Script_HaveTrait").Format(player.ColoredUsername, $"#{TraitColor}", LanguageManager.Text(TraitName))}";
    }
}

[MemoryPackable]
public partial struct PingTabTraitPermanentLog : INetworkString
{
    public int PlayerId;
    public int TargetPlayerId;
    public string TraitColor;
    public string TraitName;
    public string GetString()
    {
        var player = PlayerManager.GetPlayer(PlayerId);
        var targetPlayer = PlayerManager.GetPlayer(TargetPlayerId);
        // Both the sender and the target must resolve; if either is missing, the message renders
        // as empty rather than partially filled.
        if (player == null || targetPlayer == null)
            return string.Empty;

        return $"{LanguageManager.Text("Script_YourTrait").Format(player.ColoredUsername, targetPlayer.ColoredUsername, $"#{TraitColor}", LanguageManager.Text(TraitName))}";
    }
}
