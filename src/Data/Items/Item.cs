using CyvaVan.Data;
using CyvaVan.Util;
using UnityEngine;

namespace Data.Items
{
    /// <summary>
    /// An item row: its kind, prefab, look, weight, the trait it may carry and how players
    /// interact with it. ItemDataExtension.Spawn makes the in-world Item from it.
    /// </summary>
    public class Item : ISheetData
    {
        [PrimaryKey] public string Id;
        public ItemType Type;
        public LazyResource<GameObject> Prefab;
        public LazyResource<Sprite> Icon;
        public Color MainColor = Color.white;
        public float Weight = 1;
        public string TraitId;
        public float TraitChance;
        public Vector3 SpritePositionOffset;
        public float SpriteRotateOffset;
        public float SpriteScaleOffset = 1;
        public InteractionData Interaction = new();

        /// <summary>How the item is picked up, eaten, pushed and kept between stages.</summary>
        public class InteractionData
        {
            public string InteractionId;
            public int Order;
            public float Range;
            public float CollisionRange;
            public bool IsPushable;
            public bool IsSmashable;
            public bool IsEatable;
            public float EatSpeed = 1;
            public LazyAddressable<GameObject> EatEffect;
            public bool IsChangeable;
            public bool IsImmediatelyChangeable;
            public bool IsShowExplosionRange;
            public bool IsShowBuffRange;
            public bool IsRemoveableAfterStage;
            public bool ForceRemoveAfterStage;
        }
    }
}
