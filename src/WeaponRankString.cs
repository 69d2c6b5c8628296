/*
 * Builds a localized, colored rank label for a weapon and can be serialized with MemoryPack.
 */
using Data.Items;
using Data.Traits;
using Data.Weapons;
using CyvaVan.Data;
using CyvaVan.Util;
using MemoryPack;

[MemoryPackable]
public partial struct WeaponRankString : INetworkString
{
    public string WeaponId;
    public WeaponRank Rank;

    public string GetString() {
        string rankColor = LanguageManager.Text(Rank.ToColorStringId());
        string rankText = LanguageManager.Text(Rank.ToDisplayStringId());

        var weaponItem = Database.Search<Data.Items.Item>(WeaponId);
        // The rank text acts as a format that receives the trait name, but only when the weapon
        // has a trait.
        if (weaponItem.TraitId != "None" && weaponItem.TraitId != "")
        {
            Trait trait = Database.Search<Trait>(weaponItem.TraitId);
            rankText = rankText.Format(LanguageManager.Text(trait.NameId));
        }

        return rankColor.Format(rankText);
    }
}
