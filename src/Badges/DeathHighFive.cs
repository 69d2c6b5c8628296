/*
 * Spawns the "Network/DevilHand" prefab near a random living entity, using delays from Params[0]
 * and Params[1] and a modified range from MaxDelay to twice MaxDelay.
 */
using System.Collections.Generic;
using CyvaVan.Util;
using UnityEngine;
using ZLinq;

namespace Badges
{
    public class DeathHighFive : SpawnObjectBadge
    {
        protected override string UpgradeId => "Badge_DeathHighFive";

        protected override LazyResource<GameObject> SpawnObjectPrefab => new("Network/DevilHand");

        protected override float MinDelay => Data.Params[0];
        protected override float MaxDelay => Data.Params[1];

        protected override float ModifiedMinDelay => MaxDelay;
        protected override float ModifiedMaxDelay => MaxDelay * 2.0f;

        protected override Vector2 GetSpawnPosition()
        {
            var position = Vector3.zero;
            List<Entity> targets = null;

            int attempt = 0;
            var triedEntities = new HashSet<Entity>();

            // Up to three distinct in-bounds entities are tried; the search stops early at the
            // first one with no boss within 4 units, or when no untried entity is left.
            while (attempt < 3)
            {
                var entity = MonoSingleton<EntityManager>.Instance.LivingEntities
                    .Where(x => x && WorldBound.IsIn(x.transform.position) && !triedEntities.Contains(x))
                    .RandomPick();

                if (entity == null)
                {
                    break;
                }

                triedEntities.Add(entity);
                position = entity.transform.position;

                targets = EntityManager.GetAttackTargetsInRange(EntityType.Boss, 4.0f, position, detectOnlyLandedEntities: false);

                if (targets.Count == 0)
                {
                    break;
                }

                attempt++;
            }

            // Only the last candidate's boss list counts: each boss in it shifts the point 4 units
            // toward the world center, so two bosses move it 8 units. An early stop on an empty
            // list leaves the point on that entity, and with no entity at all it stays at the
            // origin.
            if (targets != null)
            {
                foreach (var target in targets)
                {
                    position += ((Vector3)WorldBound.Center - position).normalized * 4.0f;
                }
            }

            return position;
        }

        public override bool Weaved() => true;
    }
}
