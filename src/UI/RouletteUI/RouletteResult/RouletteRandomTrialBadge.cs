/*
 * On the server, picks a random trial badge of the configured rank and applies it through the
 * BadgeHolder singleton. It logs a warning and stops when no badge qualifies or when the holder
 * returns no instance for the badge.
 */
using System;
using Data;
using Data.Badges;
using CyvaVan.Data;
using UnityEngine;
using ZLinq;

namespace UI.RouletteUI.RouletteResult
{
    public class RouletteRandomTrialBadge : RouletteResult
    {
        [SerializeField] private TrialRank trialRank;

        protected override void CmdApply()
        {
            var badge = GetRandomBadgeByTrialRank();
            if (badge == null)
            {
                Debug.LogWarning("No badge found for the specified trial rank.");
                return;
            }

            var badgeInstance = NetworkSingleton<BadgeHolder>.Instance.GetBadge(badge);
            if (badgeInstance == null)
            {
                Debug.LogWarning($"Badge not found in BadgeHolder: {badge.Id}");
                return;
            }

            NetworkSingleton<BadgeHolder>.Instance.ServerApplyBadge(badgeInstance.Data.Id);
        }

        private Data.Badges.Badge GetRandomBadgeByTrialRank()
        {
            // Candidates are enabled, in-game Trial badges whose BadgeHolder instance is also
            // enabled.
            var trialBadges = Database.GetAll<Data.Badges.Badge>()
                .Where(x => x.IsEnabled)
                .Where(x => x.IsInGame)
                .Where(x => x.Category == BadgeCategory.Trial)
                .Where(x => NetworkSingleton<BadgeHolder>.Instance.GetBadge(x.Id).IsEnabled)
                .ToList();

            // OvercomeCondition entries carry the rank and match a badge by sharing its Id, so
            // only conditions of trialRank that name a candidate remain.
            var criteria = Database.GetAll<OvercomeCondition>();
            var filteredBadges = criteria
                .Where(b => b.Rank == trialRank)
                .Where(condition => trialBadges
                    .Any(tb => tb.Id == condition.Id))
                .ToArray();

            if (filteredBadges.Length == 0)
            {
                Debug.LogWarning($"No badges found for trial rank: {trialRank}");
                return null;
            }

            // Integer Random.Range excludes its upper bound, so the index always falls inside the
            // non-empty array.
            var randomIndex = UnityEngine.Random.Range(0, filteredBadges.Length);
            return trialBadges.Find(b => b.Id == filteredBadges[randomIndex].Id);
        }
    }
}
