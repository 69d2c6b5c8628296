/*
 * Gives each requested position the nearest part not yet given out, handled in input order, so
 * earlier positions get first pick. With parts at x=0 and x=10 and positions x=9 then x=8, the
 * first position takes the part at 10 and the second takes the one at 0. Once every part is taken,
 * the remaining positions get nothing, so the result can be shorter than the input.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace Prototype.Boss.LaserBoss
{
    public class LazerBossPartController : NetworkBehaviour
    {
        [SerializeField] private LaserBossPart[] laserBossParts = new LaserBossPart[4];

        public LaserBossPart[] GetClosestParts(Vector2[] position)
        {
            var visitedPart = new HashSet<int>(position.Length);
            var buffer = new List<LaserBossPart>(position.Length);

            foreach (var pos in position)
            {
                LaserBossPart closestPart = null;
                var closestDistance = float.MaxValue;

                for (var i = 0; i < laserBossParts.Length; i++)
                {
                    if (visitedPart.Contains(i)) continue;
                    var part = laserBossParts[i];
                    var distance = Vector2.Distance(part.transform.position, pos);
                    // On equal distances the earlier part in the array is kept.
                    if (distance >= closestDistance) continue;
                    closestDistance = distance;
                    closestPart = part;
                }

                if (closestPart == null) continue;
                buffer.Add(closestPart);
                // IndexOf returns the first matching index, which marks that slot as used.
                visitedPart.Add(System.Array.IndexOf(laserBossParts, closestPart));
            }

            return buffer.ToArray();
        }
    }
}
