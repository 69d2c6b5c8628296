/*
 * Rolls or assigns a weapon's rank, then caches the stat table and reinforcement percentage for
 * that rank and a given weapon data id. The network constructor draws the rank from the weapon's
 * rank weight table through GetRandomRank, which applies any active badges before a weighted roll.
 * The other constructor takes the rank as given. Stats come from a rank-specific table keyed by
 * data id, the reinforcement percent from a table keyed by the rank's name, and the read-only
 * properties pass these values through.
 */
using System;
using System.Collections.Generic;
using R3;
using Data.Weapons;
using CyvaVan.Data;
using ZLinq;
using Database = CyvaVan.Data.Database;

public struct RankData  {
    /// <summary>
    /// Wrapped in a reactive property so listeners can observe the rank; the stat and percent
    /// fields below are resolved once from its initial value and are not refreshed if it changes.
    /// </summary>
    public readonly ReactiveProperty<WeaponRank> Rank;
    private readonly RankReinforcePercent         _rankReinforcePercent;
    private readonly RankWeaponStat               _rankWeaponStat;

    public int AttackableTarget => _rankWeaponStat.AttackableTargetCount;
    public StatCalculate AttackDamage => _rankWeaponStat.AttackDamage;
    public StatCalculate AttackSpeed => _rankWeaponStat.AttackSpeed;
    public StatCalculate CriticalChance => _rankWeaponStat.CriticalChance;
    public StatCalculate KnockbackPower => _rankWeaponStat.KnockbackPower;
    public int MagazineSize => _rankWeaponStat.MagazineSize;
    public float ReinforcePercent => _rankReinforcePercent.Percent;

    public         RankData(NetworkWeapon weapon, string dataId, uint netId)
    {
        Random random;

        // When the merge scene manager exists, the roll comes from a Random seeded with the
        // network id rather than a fresh unseeded one.
        if(!NetworkSingleton<GameMergeSceneManager>.IsExist) {
            random = new Random();
        }
        else {
            random = NetworkSingleton<GameMergeSceneManager>.Instance.GetSeededRandom((int)netId);
        }
        
        // With no data id, the rank is None and both the stats and the percent are defaults.
        if (string.IsNullOrEmpty(dataId)) {
            Rank = new(WeaponRank.None);
            _rankWeaponStat = new();
            _rankReinforcePercent = new();
            return;
        }

        // Weapons without a rank weight table get rank None but still read their stats from the
        // NoneWeaponStat table.
        if (!Database.TrySearch<WeaponFieldRankPercent>(dataId, out var w) || w is not { } weaponRankChances) {
            Rank = new(WeaponRank.None);
            _rankWeaponStat = Database.Search<NoneWeaponStat>(dataId);
            _rankReinforcePercent = new();
            return;
        }
        
        Rank = new(GetRandomRank(Database.Search<WeaponFieldRankPercent>(dataId), random));
        // Each rank reads the same data id from its own stat table; any other rank value falls
        // back to default stats.
        _rankWeaponStat 
            = Rank.CurrentValue switch {
            WeaponRank.Common      => Database.Search<CommonWeaponStat>(dataId),
            WeaponRank.Uncommon    => Database.Search<UncommonWeaponStat>(dataId),
            WeaponRank.Rare        => Database.Search<RareWeaponStat>(dataId),
            WeaponRank.Epic        => Database.Search<EpicWeaponStat>(dataId),
            WeaponRank.Legendary   => Database.Search<LegendaryWeaponStat>(dataId),
            WeaponRank.Mystic      => Database.Search<MysticWeaponStat>(dataId),
            WeaponRank.DarkLegend  => Database.Search<DarkLegendWeaponStat>(dataId),
            _           => new()};
        // The reinforcement percent is keyed by the rank's name, such as "Epic", not by the
        // weapon.
        _rankReinforcePercent = Database.Search<RankReinforcePercent>(Rank.CurrentValue.ToString());
    }
    
    /// <summary>
    /// Rebuilds rank data for a known rank without rolling, so no random source or badge is
    /// involved.
    /// </summary>
    public RankData(string dataId, WeaponRank rank)
    {
        Rank    = new(rank);
        _rankWeaponStat 
            = Rank.CurrentValue switch {
            WeaponRank.Common      => Database.Search<CommonWeaponStat>(dataId),
            WeaponRank.Uncommon    => Database.Search<UncommonWeaponStat>(dataId),
            WeaponRank.Rare        => Database.Search<RareWeaponStat>(dataId),
            WeaponRank.Epic        => Database.Search<EpicWeaponStat>(dataId),
            WeaponRank.Legendary   => Database.Search<LegendaryWeaponStat>(dataId),
            WeaponRank.Mystic      => Database.Search<MysticWeaponStat>(dataId),
            WeaponRank.DarkLegend  => Database.Search<DarkLegendWeaponStat>(dataId),
            _           => new()};
        _rankReinforcePercent = Database.Search<RankReinforcePercent>(Rank.CurrentValue.ToString());
    }
    
    static WeaponRank GetRandomRank(WeaponFieldRankPercent rankChances, Random random)
    {
        // 확률 딕셔너리에서 총합 구하기
        var orderedRates = rankChances.Percents.AsValueEnumerable().OrderBy(x => x.Key).ToList();
        var totalRate = rankChances.Percents.Sum(x => x.Value);

        // Badge effects apply only when a badge holder exists; otherwise all three flags are false
        // and the table is used unchanged.
        bool applyCommonBadge = NetworkSingleton<BadgeHolder>.IsExist && NetworkSingleton<BadgeHolder>.Instance.IsApplied<DisableCommonWeapon>();
        bool applyUncommonBadge = NetworkSingleton<BadgeHolder>.IsExist && NetworkSingleton<BadgeHolder>.Instance.IsApplied<DisableUncommonWeapon>();
        bool applyUpgradeRankBadge = NetworkSingleton<BadgeHolder>.IsExist && NetworkSingleton<BadgeHolder>.Instance.IsApplied<UpgradeWeaponRank>();

        // Excluding a rank removes both its entry and its weight from the total, so the remaining
        // ranks keep their relative odds.
        if(applyCommonBadge) {
            totalRate -= rankChances.Percents[WeaponRank.Common];
            orderedRates = orderedRates.AsValueEnumerable().Where(x => x.Key != WeaponRank.Common).ToList();
        }

        if(applyUncommonBadge) {
            totalRate -= rankChances.Percents[WeaponRank.Uncommon];
            orderedRates = orderedRates.AsValueEnumerable().Where(x => x.Key != WeaponRank.Uncommon).ToList();
        }

        if(applyUpgradeRankBadge) {
            var ranks = new[] {
                WeaponRank.Common,
                WeaponRank.Uncommon,
                WeaponRank.Rare,
                WeaponRank.Epic,
                WeaponRank.Legendary,
                WeaponRank.Mystic,
                WeaponRank.DarkLegend
            };
            var newRates = new Dictionary<WeaponRank, float>();

            newRates = orderedRates.ToDictionary(x => x.Key, x => x.Value);

            // Each rank below Epic pushes its original weight, not the already raised one, onto
            // the next rank, so raises don't cascade: Common 50, Uncommon 30, Rare 15 become
            // Common 50, Uncommon 80, Rare 45. Epic instead doubles Legendary, and Legendary with
            // weight at least 1 adds 0.03 to Mystic.
            foreach (var pair in orderedRates) {
                var rank = pair.Key;
                if (rank is WeaponRank.Mystic or WeaponRank.DarkLegend) continue;

                var currentIndex = Array.IndexOf(ranks, rank);
                if (currentIndex < 0 || currentIndex >= ranks.Length - 1) continue;

                var upgradedRank = ranks[currentIndex + 1];

                if (rank == WeaponRank.Legendary) {
                    if (pair.Value >= 1.0f) {
                        newRates[upgradedRank] += 0.03f;
                    }
                }
                else if (upgradedRank == WeaponRank.Legendary) {
                    newRates[upgradedRank] *= 2f;
                }
                else if (newRates.ContainsKey(upgradedRank)) {
                    newRates[upgradedRank] += pair.Value;
                }
                else {
                    newRates[upgradedRank] = pair.Value;
                }
            }

            orderedRates = newRates.AsValueEnumerable().OrderBy(x => x.Key).ToList();
            // The total is recomputed because the raised weights no longer sum to the old total.
            totalRate = newRates.Sum(x => x.Value);
        }

        // Weighted roll: with Common 60 and Rare 40, a draw of 0.7 gives 70; Common's running sum
        // of 60 is below it and Rare's 100 is not, so Rare is returned.
        var randomValue = (float)(random.NextDouble() * totalRate);
        var cumulativeRate = 0f;

        // 해당하는 랭크 반환
        var lastWeaponRank = orderedRates[0].Key;
        foreach (var kvp in orderedRates) {
            cumulativeRate += kvp.Value;
            lastWeaponRank = kvp.Key;
            if (randomValue <= cumulativeRate)
                return kvp.Key;
        }

        // Reached when float rounding leaves the draw above the final running sum; the highest
        // listed rank is then returned.
        return lastWeaponRank;
    }

}
