/*
 * Two MemoryPack-serializable network strings that build the localized permanent stat increase or
 * decrease message on the receiving side.
 */
using CyvaVan.Util;
using MemoryPack;

[MemoryPackable]
public partial struct StatIncreaseString : INetworkString
{
    public StatType StatType;

    /// <summary>
    /// When not null, this name replaces StatType in the Stat_ key that is looked up and inserted
    /// into the message template.
    /// </summary>
    public string OtherType;
    
    public string GetString()
    {
        return OtherType != null ? LanguageManager.Text("Script_PermanentStatIncrease").Format(LanguageManager.Text($"Stat_{OtherType}")) : LanguageManager.Text("Script_PermanentStatIncrease").Format(LanguageManager.Text($"Stat_{StatType.ToString()}"));
    }
}

[MemoryPackable]
public partial struct StatDecreaseString : INetworkString
{
    public StatType StatType;

    public string OtherType;
    
    public string GetString()
    {
        return OtherType != null ? LanguageManager.Text("Script_PermanentStatDecreaseString").Format(LanguageManager.Text($"Stat_{OtherType}")) : LanguageManager.Text("Script_PermanentStatDecreaseString").Format(LanguageManager.Text($"Stat_{StatType.ToString()}"));
    }
}
