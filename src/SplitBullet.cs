/*
 * Splits a bullet into fragments when it hits. On each collision of a created bullet it runs the
 * base hit, then asks BulletManager for _splitCount bullets spread evenly around the Z axis, each
 * with a copy of the attack at half damage.
 */
using Cysharp.Threading.Tasks;
using Network.Entity;
using UnityEngine;

    public class SplitBullet : OresterBullet
    {
        /*
         * 파편 수
         */
        [SerializeField] private int _splitCount = 3;
        [SerializeField] private BulletType _bulletType;
        protected override void OnCollision(IDamageTaker other)
        {
            // Bullets that are not created skip the base hit as well as the split.
            if (IsCreatedBullet is false)
            {
                return;
            }
            
            base.OnCollision(other);
            if (_splitCount <= 0)
            {
                return;
            }

            // Split to n direction
            for (int i = 0; i < _splitCount; i++)
            {
                // Fragments are evenly spaced in whole degrees; with 3 fragments the angles are 0,
                // 120 and 240.
                var angle = (360/_splitCount) * i;
                var direction = Quaternion.Euler(0, 0, angle) * Vector3.up;

                // Create new bullet
                var fragmentEvent = new AttackEvent(attackEvent);
                fragmentEvent.damage = (attackEvent.damage / 2f);
                
                // Each fragment aims from the hit point toward a point one unit away in its
                // rotated direction.
                NetworkSingleton<BulletManager>.Instance.CreateBullet(transform.position, transform.position + direction
                    , _bulletType, 2, 1, fragmentEvent, isNotCreated:false);
            }
        }
    }
