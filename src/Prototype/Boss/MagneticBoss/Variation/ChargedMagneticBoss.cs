/*
 * Adds a boss variant whose iron ball spawner turns every Nth ball into a charged ball linked back
 * to this boss. N is 1 divided by chargedIronBallRatio, truncated to an integer.
 */
using CyvaVan.Data;
using Mirror;
using UnityEngine;

namespace Prototype.Boss.MagneticBoss.Variation
{
    public class ChargedMagneticBoss : MagneticBoss
    {
        [SerializeField] private float chargedIronBallRatio = 0.5f;
        private int _spawnIronBallCount;

        protected override void Awake()
        {
            base.Awake();
            _spawnIronBallCount = 0;
        }

        public override IronBallItem CreateIron(Vector2 position, Vector2 spriteOffset)
        {
            _spawnIronBallCount += 1;
            // Example: ratio 0.5 gives N = 2, so the 2nd, 4th, 6th balls are charged. Ratio 0.3
            // gives 3.33, truncated to 3.
            bool isCharged = _spawnIronBallCount % (int)(1f / chargedIronBallRatio) == 0;
            var item = Database.Search<Data.Items.Item>(isCharged ? "Item_ChargedIronBall" : "Item_IronBall")
                .Spawn(position, Quaternion.identity, 0, ItemSpawnType.Drop);
            item.itemSpriteTransform.position = item.transform.position + (Vector3)spriteOffset;
            // Unlike the base version, this marks the item grounded and links only charged balls,
            // through SetParent, instead of calling Initialize.
            item.IsGrounded = true;

            var ironBallItem = item.GetComponent<IronBallItem>();
            InternalIronBalls.Add(ironBallItem);

            if (!isCharged) return ironBallItem;
            
            var chargedIron = item.GetComponent<ChargedIronBallItem>();
            chargedIron.SetParent(this);

            return ironBallItem;
        }
    }
}
