using CyvaVan.Util;
using UnityEngine;

namespace Data
{
    /// <summary>
    /// A monster row: its kind, first target and attack parameters.
    /// </summary>
    public class MonsterEntity : LivingEntity
    {
        public MonsterType MonsterType;
        public EntityType FirstTargetType;
        public BulletType BulletType;
        public float AttackScale = 1;
        public float AttackValue;
        public float AheadValue;
        public LazyAddressable<GameObject> AttackPrefab;
    }
}
