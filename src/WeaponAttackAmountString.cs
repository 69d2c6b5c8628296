/*
 * Network-serializable log string that fills the localized weapon-damage text with the amount,
 * colour and icon.
 */
#nullable enable
using MemoryPack;
using CyvaVan.GameLog;
using CyvaVan.Util;

[MemoryPackable]
public partial struct WeaponAttackAmountString : INetworkString
{
  public string Color;
  public float Amount;
  public string Icon;

  public string GetString()
  {
    return LanguageManager.Text("Script_WeaponAttackDamage").Format(Amount, Color, Icon);
  }
}
