/*
 * Sorts the target positions into distance bands around the skill's current centre and fires each
 * band's shots together, nearest band first. It waits between bands so that the first and last
 * bands fire TotalFallSpreadDuration apart. It then waits for the bullets to land plus the scatter
 * wait, and raises OnAttackEnd. With no positions it fires nothing but still waits and ends.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Fires outward from the skill's centre in rings _ringWidth wide, nearest ring first, with the
/// rings spread over the fall spread duration.
/// </summary>
[Serializable]
public class WaveScatterPattern : ScatterPatternBase
{
    [SerializeField] private float _ringWidth = 2f;

    public override async UniTask ExecutePattern(IScatterSkill skill, List<Vector2> positions)
    {
        if (positions.Count > 0)
        {
            Vector2 center = skill.GetCurrentCenterPosition();
            var rings = new SortedDictionary<int, List<Vector2>>();
            foreach (var position in positions)
            {
                // Band index is floor(distance / width); with a width of 2, distances 1.9 and 5
                // give bands 0 and 2. The 0.01 floor keeps a zero or negative width from dividing
                // by zero. Empty bands get no key, so they add no wait.
                int ring = Mathf.FloorToInt(Vector2.Distance(position, center) / Mathf.Max(0.01f, _ringWidth));
                if (!rings.TryGetValue(ring, out var list))
                {
                    rings.Add(ring, list = new List<Vector2>());
                }
                list.Add(position);
            }

            // The spread is split over the gaps between bands. Four bands and a 3 s spread give 1
            // s per gap, so the last band fires 3 s after the first.
            float delay = rings.Count > 1 ? skill.TotalFallSpreadDuration / (rings.Count - 1) : 0f;
            int index = 0;
            foreach (var ring in rings.Values)
            {
                foreach (var position in ring)
                {
                    skill.ShotBulletToTarget(position, true);
                }
                // There is no wait after the last band; the landing wait follows directly.
                if (++index < rings.Count)
                {
                    await UniTask.WaitForSeconds(delay, cancellationToken: skill.GetCancellationToken());
                }
            }
        }

        // If the token is cancelled, either wait throws OperationCanceledException and OnAttackEnd
        // is not raised.
        await UniTask.WaitForSeconds(skill.FirstBulletFallDuration + skill.ScatterWaitTime,
            cancellationToken: skill.GetCancellationToken());
        OnAttackEnd?.Invoke();
    }
}
