/*
 * Static queries over the entity manager's entities. Each query picks entities by type or team,
 * and optionally by distance from an origin. The closest-living searches skip dead entities and
 * players marked IsIgnore, and return the first match in the order the manager's range queries
 * give.
 */
using System.Collections.Generic;
using UnityEngine;
using ZLinq;
using ZLinq.Linq;

namespace Helpers
{
    public static class EntitySearcher
    {
        public static IEnumerable<Entity> Entities => EntityManager.Instance.Entities;
        public static IEnumerable<LivingEntity> LivingEntities => EntityManager.Instance.LivingEntities;
        public static IEnumerable<Player> Players => EntityManager.Instance.Players;
        public static IEnumerable<LivingEntity> Enemies => EntityManager.Instance.ObservableEnemies;

        public static Entity FindClosestEntity(Vector2 origin, EntityType targetType,
            float range = float.PositiveInfinity)
        {
            // The manager picks the closest entity of the type, and the range is only checked
            // afterwards. A closest entity beyond range gives null even if another entity would
            // qualify.
            var entity = EntityManager.Instance.GetClosestTarget(origin, targetType);
            if (entity == null) return null; // 타겟 없음
            // Squared distances avoid a square root. With range 3 the limit is 9, so an offset of
            // (2,2), which squares to 8, passes. The default infinite range squares to infinity,
            // so that check never rejects.
            if (Vector2.SqrMagnitude(origin - (Vector2)entity.transform.position) > range * range) return null; // 범위 밖
            return entity;
        }

        public static Entity FindClosestEntity(Transform origin, EntityType targetType,
            float range = float.PositiveInfinity)
        {
            return FindClosestEntity(origin.position, targetType, range);
        }

        public static LivingEntity FindClosestLivingEntity(Transform origin, EntityType targetType,
            float range = float.PositiveInfinity)
        {
            return FindClosestLivingEntity(origin.position, targetType, range);
        }

        public static LivingEntity FindClosestLivingEntity(Vector2 origin, EntityType targetType,
            float range = float.PositiveInfinity)
        {
            // Returns the first entry that is alive and not an ignored player. Whether that entry
            // is the nearest depends on the order GetAttackTargetsInRange gives.
            var entities = EntityManager.GetAttackTargetsInRange(targetType, range, origin);
            foreach (var entity in entities)
                if (entity is LivingEntity { IsDead: false } livingEntity && livingEntity is not Player { IsIgnore: true })
                    return livingEntity;
            return null; // 타겟 없음
        }

        /// <summary>
        /// Gives the hit point the manager paired with the first live, non-ignored target. With no
        /// target it gives Vector2.zero, which looks the same as a target at the world origin.
        /// </summary>
        public static Vector2 FindClosestLivingEntityPosition(EntityType targetType,
            float range = float.PositiveInfinity, Vector2 origin = default)
        {
            var attackTargetsAndPoint = EntityManager.GetAttackTargetsAndPointInRange(targetType, range, origin);
            foreach (var entity in attackTargetsAndPoint.Keys)
                if (entity is LivingEntity { IsDead: false } livingEntity && livingEntity is not Player { IsIgnore: true })
                    return attackTargetsAndPoint[entity];
            return Vector2.zero; // 타겟 없음
        }

        /// <summary>
        /// Despite the name, this keeps every live, non-ignored target in range with its point, not
        /// just the closest. An empty dictionary means none was found.
        /// </summary>
        public static Dictionary<Entity, Vector2> FindClosestLivingEntityAndPosition(this EntityType targetType,
            float range = float.PositiveInfinity, Vector2 origin = default)
        {
            var attackTargetsAndPoint = EntityManager.GetAttackTargetsAndPointInRange(targetType, range, origin);
            var targets = new Dictionary<Entity, Vector2>();
            foreach (var entity in attackTargetsAndPoint.Keys)
                if (entity is LivingEntity { IsDead: false } livingEntity && livingEntity is not Player { IsIgnore: true })
                    targets.Add(entity, attackTargetsAndPoint[entity]);
            return targets;
        }

        /// <summary>
        /// Sorts every entity of the type by squared distance from the origin, nearest first. Range
        /// is not applied.
        /// </summary>
        public static ValueEnumerable<OrderBy<FromEnumerable<Entity>, Entity, float>, Entity> FindDistanceOrderedEntities(
            this Vector3 origin, EntityType targetType)
        {
            return EntityManager.Instance.GetEntitiesByType(targetType).OrderBy(x => (origin - x.transform.position)
                .sqrMagnitude);
        }

        public static IEnumerable<Entity> FindEntities(Vector3 origin, EntityType targetType)
        {
            return EntityManager.Instance.GetEntitiesByType(targetType);
        }

        public static IEnumerable<Entity> FindEntities(Vector3 origin, TeamType targetTeam)
        {
            return EntityManager.Instance.GetEntitiesByTeam(targetTeam);
        }

        public static IEnumerable<Entity> FindEntitiesInRange(Vector3 origin, EntityType targetType, float radius)
        {
            return EntityManager.GetAttackTargetsInRange(targetType, radius, origin);
        }

        /// <summary>
        /// Unlike the closest-living searches, this only filters by type, so dead entities and
        /// ignored players stay in the result.
        /// </summary>
        public static ValueEnumerable<Cast<Where<FromEnumerable<Entity>, Entity>, Entity, LivingEntity>, LivingEntity>
            FindLivingEntitiesInRange(Vector3 origin, EntityType targetType, float radius)
        {
            return EntityManager.GetAttackTargetsInRange(targetType, radius, origin)
                .Where(x => x is LivingEntity)
                .Cast<LivingEntity>();
        }
    }
}
