using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace Traits
{
    /// <summary>
    /// Pulls the living entities of targetEntityType within blackHoleRadius toward its centre at
    /// blackHoleForce units a second (less their knockback resistance), and grounded items of
    /// targetItemType the same way. The server moves them; subclasses act on the entities pulled
    /// each frame (OnPullEntities).
    /// </summary>
    public class BlackHole : NetworkBehaviour
    {
        public EntityType targetEntityType = EntityType.Enemy;
        public TeamType teamType;
        public Data.ItemType targetItemType;
        public List<string> ignoredItemId = new();
        public float blackHoleForce = 5f;
        public float blackHoleRadius = 3f;
        public Entity caster;

        private readonly List<Entity> _pulled = new();

        protected virtual void Update()
        {
            if (!NetworkServer.active) return;
            Vector2 center = transform.position;
            var step = blackHoleForce * Time.deltaTime;

            _pulled.Clear();
            foreach (var entity in MonoSingleton<EntityManager>.Instance.GetEntitiesByType(targetEntityType))
            {
                if (entity == caster || entity is not LivingEntity { IsDead: false } living) continue;
                if (Vector2.Distance(entity.transform.position, center) > blackHoleRadius) continue;
                _pulled.Add(entity);
                var pull = step * (1f - Mathf.Clamp01(living.Stat.KnockBackResistance.Value));
                entity.transform.position = Vector2.MoveTowards(entity.transform.position, center, pull);
            }

            foreach (var item in ItemManager.Items)
            {
                if (!item || !IsItemPushCondition(item)) continue;
                if (Vector2.Distance(item.transform.position, center) > blackHoleRadius) continue;
                item.transform.position = Vector2.MoveTowards(item.transform.position, center, step);
            }

            OnPullEntities(_pulled);
        }

        protected virtual void OnPullEntities(List<Entity> entities)
        {
        }

        /// <summary>Only grounded, free, pushable items of the target type that are not ignored move.</summary>
        protected virtual bool IsItemPushCondition(Item item) =>
            targetItemType.HasFlagNonAlloc(item.Type) && !ignoredItemId.Contains(item.Data.Id) &&
            item.IsGrounded && !item.IsHeld && !item.IgnorePush;
    }
}
