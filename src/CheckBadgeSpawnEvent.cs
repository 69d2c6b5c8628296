/*
 * Lets the inherited item drop run only while the badge named by badgeId is applied in
 * BadgeHolder; a badge id that Database lacks blocks it.
 */
using CyvaVan.Data;
using UnityEngine;

public class CheckBadgeSpawnEvent : SpawnItemEvent
{
    [Header("Badge Check Settings")]
    [SerializeField] private string badgeId = "Badge_Coin";

    public override bool CanExecute()
    {
        if (!Database.TrySearch<Data.Badges.Badge>(badgeId, out var badge))
            return false;
        
        return BadgeHolder.Instance.IsApplied(badge);
    }

    public override void DrawGizmos(Vector3 position)
    {
        base.DrawGizmos(position);
    }   
}
