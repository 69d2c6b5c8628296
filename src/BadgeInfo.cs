/*
 * Serializes only a badge's id with MemoryPack and resolves the badge data from the Database
 * lazily on first access, caching it in an ignored field. Equality and hashing use the id alone.
 */
using System;
using Data.Badges;
using CyvaVan.Data;
using MemoryPack;

[MemoryPackable]
public partial struct BadgeInfo {
    public string      UpgradeId;
    [MemoryPackIgnore] Data.Badges.Badge       _upgradeData;
    [MemoryPackIgnore] public Data.Badges.Badge UpgradeData {
        get {
            if (_upgradeData != null) return _upgradeData;
            // A default value has a null id, so it throws here instead of searching with no key.
            if (string.IsNullOrEmpty(UpgradeId))
                throw new InvalidOperationException("BadgeInfo.UpgradeData accessed on default/empty BadgeInfo (UpgradeId is null). Caller must filter empty BadgeInfo values before accessing UpgradeData.");
            // Caches the result so later reads on this same value skip the search.
            return _upgradeData = Database.Search<Data.Badges.Badge>(UpgradeId);
        }
    }

    public static BadgeInfo From(Badge badge) => new() { UpgradeId = badge.Data.Id };

    public override bool Equals(object? obj) {
        if (obj is BadgeInfo other) { return Equals(other); }

        return false;
    }

    /// <summary>
    /// Ignores the cached data, so values with the same id compare equal.
    /// </summary>
    bool Equals(BadgeInfo other) { return UpgradeId == other.UpgradeId; }

    public override int GetHashCode() { return UpgradeId?.GetHashCode() ?? 0; }

    public static bool operator ==(BadgeInfo left, BadgeInfo right) { return left.Equals(right); }

    public static bool operator !=(BadgeInfo left, BadgeInfo right) { return !(left == right); }
}
