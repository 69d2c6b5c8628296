/*
 * Spins a set of weapon-sprite blades around a player and, on the server, damages entities the
 * blades touch. The server sends RpcInitialize to bind the brain to a player, subscribe to weapon
 * and stat changes, and register with the player's Botting trait; when that trait's Brain is
 * another instance, this one follows it half a turn behind. UpdateSprite restyles the blades from
 * the current weapon. Update advances the angle and places the blades on a tilted ellipse.
 * FixedUpdate raycasts from each blade to deal damage at most once per entity per blade per
 * revolution. RpcRelease or OnDestroy removes the subscriptions.
 */
#nullable enable

using System.Collections.Generic;
using Attacks;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using CyvaVan.Util;
using Mirror;
using Networking;
using UnityEngine;
using UnityEngine.Serialization;

namespace Traits
{
    /// <summary>
    /// BottingTrait에 의해 생성되는 회전하는 칼날 브레인
    /// </summary>
    public class BottingBrain : NetworkBehaviour
    {
        [SerializeField] private float radius = 5f;
        [SerializeField] private float floorAngle = 45f;

        private readonly LazyAddressable<Sprite> _maceHeadSprite = new("MaceWeaponHead_Sprite");
        private readonly LazyAddressable<Sprite> _bomberMaceHeadSprite = new("BomberMaceWeaponHead_Sprite");
        
        /// <summary>
        /// Keyed by blade index; each set holds the entities that blade already hit in the current
        /// revolution and is cleared when the angle wraps.
        /// </summary>
        private readonly Dictionary<int, HashSet<Entity>> _hitEntities = new();
        /// <summary>
        /// 각 칼날 오브젝트 (스프라이트)
        /// </summary>
        [SerializeField]
        private List<SpriteRenderer> _sprites = new();

        private Dictionary<SpriteRenderer, SpriteRendererAfterimage> _spriteAfterimages = new();
        
        public bool IsMace => _player != null && _player.WeaponHandler.IsWeapon &&
                              _player.WeaponHandler.CurrentWeapon.Data.Type.HasAnyFlag(Data.Weapons.WeaponType.Mace);

        /// <summary>
        /// 현재 회전 각도
        /// </summary>
        public float CurrentRotation => _currentRotation;

        /// <summary>
        /// 회전 반경
        /// </summary>
        public float Radius => IsMace ? 2.65f : radius;

        private readonly List<RaycastHit2D> _result = new();
        [SerializeField]
        private float _attackSpeedMultiplier = 1.5f;
        private float _attackDamageMultiplier = 1.0f;
        private BottingBrain? _leader;

        private readonly LazyResource<GameObject> _swordEnergy = new("Prefab/SwordEnergy");
        
        private Player? _player;
        private float _currentRotation;
        /// <summary>
        /// Stays 0 until UpdateSprite runs with a melee weapon; at 0 the leader's spin rate is
        /// 5·log10(1) = 0, so the blades stand still.
        /// </summary>
        private float _attackSpeed;

        /// <summary>
        /// 서버->클라 초기화
        /// </summary>
        [ClientRpc]
        public void RpcInitialize(Player player, float attackSpeedMultiplier, float attackDamageMultiplier,
            float rotationOffset = 0f)
        {
            // Unsubscribes from any previous player first, so a repeated RpcInitialize neither
            // leaves handlers on the old player nor doubles them on the same one.
            if (_player != null)
            {
                _player.WeaponHandler.OnWeaponChanged -= OnWeaponChanged;
                _player.Stat.AttackRange.OnValueChanged -= OnAttackRangeChanged;
                _player.Stat.AttackSpeed.OnValueChanged -= OnAttackSpeedChanged;
            }

            _player = player;

            _player.WeaponHandler.OnWeaponChanged += OnWeaponChanged;
            _player.Stat.AttackRange.OnValueChanged += OnAttackRangeChanged;
            _player.Stat.AttackSpeed.OnValueChanged += OnAttackSpeedChanged;

            _attackSpeedMultiplier = attackSpeedMultiplier;
            _attackDamageMultiplier = attackDamageMultiplier;
            _currentRotation = rotationOffset;
            _leader = null;


            // When the trait already holds a different Brain, this instance becomes a follower and
            // takes its angle from that leader in Update.
            if (_player.TraitHolder.TryGetTrait(out Botting trait))
            {
                trait.RegisterBrain(this);
                if (trait.Brain != null && trait.Brain != this)
                {
                    _leader = trait.Brain;
                }
            }


            // Uses the first blade as the particle shape, so _sprites must hold at least one
            // renderer.
            spriteRendererParticle.SetShapeSpriteRenderer(_sprites[0]);
            UpdateSprite();
        }

        /// <summary>
        /// 서버-> 클라 해제 신호
        /// </summary>
        [ClientRpc]
        public void RpcRelease()
        {
            if (_player == null)
                return;

            _player.WeaponHandler.OnWeaponChanged -= OnWeaponChanged;
            _player.Stat.AttackRange.OnValueChanged -= OnAttackRangeChanged;
            _player.Stat.AttackSpeed.OnValueChanged -= OnAttackSpeedChanged;

            // Clearing _player makes Update and FixedUpdate return early until the next
            // RpcInitialize.
            _player = null;
            _leader = null;
        }

        [SerializeField] private SpriteRendererParticle spriteRendererParticle = null!;

        private void OnEnable()
        {
            foreach (var sprite in _sprites)
            {
                // Blades start at zero scale so that UpdateSprite's DOScale grows them in over 0.2
                // s.
                sprite.transform.localScale = Vector3.zero;
            }
        }


        private void OnDestroy()
        {
            if (_player == null)
                return;
            _player.WeaponHandler.OnWeaponChanged -= OnWeaponChanged;
            _player.Stat.AttackRange.OnValueChanged -= OnAttackRangeChanged;
            _player.Stat.AttackSpeed.OnValueChanged -= OnAttackSpeedChanged;
        }

        private void OnWeaponChanged(NetworkWeapon weapon)
        {
            UpdateSprite();
        }

        private void OnAttackSpeedChanged(float prev, float value)
        {
            UpdateSprite();
        }

        private void OnAttackRangeChanged(float prev, float value)
        {
            UpdateSprite();
        }

        private void UpdateSprite()
        {
            var isMelee = _player!.WeaponHandler.CurrentWeapon.Data.Type.HasAnyFlag(Data.Weapons.WeaponType.Melee);
            // Cleared before the loop because Dictionary.Add throws on a key that is already
            // present.
            _spriteAfterimages.Clear();
            foreach (var sprite in _sprites)
            {
                if (isMelee)
                {
                    if (!_player.WeaponHandler.IsWeapon)
                    {
                        sprite.transform.DOScale(Vector3.zero, 0.2f);
                        continue;
                    }

                    gameObject.SetActive(true);
                    // Clamped to at least 0.5; for example, attack speed 1 with multiplier 1.5
                    // gives 1.5, so afterimages spawn every 0.02 s and last 0.14 s.
                    _attackSpeed = Mathf.Max(_player.Stat.AttackSpeed.Value * _attackSpeedMultiplier, 0.5f);

                    if (sprite!.TryGetComponent<SpriteRendererAfterimage>(out var afterimage))
                    {
                        _spriteAfterimages.Add(sprite, afterimage);
                        afterimage.IsOn = true;
                        _spriteAfterimages[sprite].AfterimageInterval = 0.03f / _attackSpeed;
                        _spriteAfterimages[sprite].AfterimageDuration = 0.21f / _attackSpeed;
                    }

                    sprite.sprite = IsMace ? GetMaceSprite() : _player.WeaponHandler.CurrentWeapon.Data.EquipmentImage.Value;
                    // Blade scale equals the AttackRange stat, so a range of 1.2 draws blades at
                    // 1.2× size.
                    sprite.transform.DOScale(Vector3.one * _player.Stat.AttackRange.Value, 0.2f);
                }
                else
                {
                    // Deactivating stops Update and FixedUpdate, but the player event handlers
                    // stay subscribed, so switching back to a melee weapon reactivates the object
                    // through the melee branch.
                    gameObject.SetActive(false);
                    sprite.transform.DOScale(Vector3.zero, 0.2f);
                }
            }
        }

        private Sprite GetMaceSprite()
        {
            if (_player == null)
                return _maceHeadSprite.Value;
            if (!_player.WeaponHandler.IsWeapon)
                return _maceHeadSprite.Value;

            // Unknown weapon ids fall back to the plain mace head.
            return _player.WeaponHandler.CurrentWeapon.Data.Id switch
            {
                "Item_Mace" => _maceHeadSprite.Value,
                "Item_BomberMace" => _bomberMaceHeadSprite.Value,
                _ => _maceHeadSprite.Value
            };
        }

        private void Update()
        {
            if (_player == null)
                return;
            
            if (_leader != null)
            {
                // Followers copy the leader's angle and clear hits when the leader wraps.
                var followRotation = _leader._currentRotation + 180f;
                // As the leader goes from 0 to 360, followRotation runs from 180 to 540; the drop,
                // for example from 539 to 181, is the wrap signal.
                if (followRotation < _currentRotation)
                    _hitEntities.Clear();
                _currentRotation = followRotation;
            }
            else
            {
                // Spin rate in revolutions per second is 5·log10(0.5·speed+1): speed 1.5 gives
                // about 1.22 (about 437°/s), while the 0.5 minimum gives about 0.48.
                var deltaAngle = 360f * Time.deltaTime * Mathf.Log10(0.5f * _attackSpeed + 1f) * 5f;
                _currentRotation += deltaAngle;

                if (_currentRotation >= 360f)
                {
                    _currentRotation -= 360f;
                    // Clearing on each wrap lets every blade hit the same entity again once per
                    // revolution.
                    _hitEntities.Clear();
                }
            }
            
            // The brain is re-centred on the player each frame before the blades are placed, so
            // blade offsets are always measured from the player's current centre.
            transform.position = _player.CenterPos;
            UpdateChildren(_currentRotation);
        }

        private void FixedUpdate()
        {
            if (_player == null)
                return;

            // Damage runs only on the server; clients just animate.
            if (!NetworkServer.active)
                return;

            if (!_player.WeaponHandler.CurrentWeapon.Data.Type.HasAnyFlag(Data.Weapons.WeaponType.Melee))
                return;

            var index = 0;
            foreach (var sprite in _sprites)
            {
                var spriteTransform = sprite.transform;
                // The ray points outward from the brain's centre through the blade.
                var dir = (spriteTransform.position - transform.position).normalized;
                var filter = ContactFilter2D.noFilter;
                // Half the product of stat range and weapon range; for example, 1.0 × 4 × 0.5
                // gives a 2-unit ray.
                var range = _player.Stat.AttackRange.Value * _player.WeaponHandler.CurrentWeapon.Data.Stat.AttackRange *
                            0.5f;
                // Fills the reused _result list; ContactFilter2D.noFilter applies no layer or
                // trigger filtering, so every collider on the ray is considered.
                var hitCount = Physics2D.Raycast(spriteTransform.position, dir, filter, _result, range);

                for (var j = 0; j < hitCount; j++)
                {
                    if(MonoSingleton<EntityManager>.Instance.GetEntityByCollider(_result[j].collider) is not LivingEntity entity)
                        continue;
                    if(entity == null)
                            continue;
                    
                        if (!_hitEntities.ContainsKey(index))
                            _hitEntities.Add(index, new HashSet<Entity>());
                        // Only damages an entity the player may attack that is not the player
                        // itself, is alive and has not yet been hit by this blade in this
                        // revolution.
                        if (_player.AttackTargets.HasFlagNonAlloc(entity.EntityType) && entity!=_player && !_hitEntities[index].Contains(entity) && !entity.IsDead)
                        {
                            // Damage is the weapon damage scaled by the multiplier from
                            // RpcInitialize, with knockback time 0.
                            var damage = _player.GetWeaponDamage() * _attackDamageMultiplier;
                            entity.TakeDamage(new AttackEventBuilder(_player, damage)
                                .SetDamageType(DamageType.None)
                                .SetIsCritical(_player.IsCritical)
                                .SetPosition(_result[j].point)
                                .SetKnockBackTime(0)
                                .Build());
                            _hitEntities[index].Add(entity);
                            // Reports each hit through the arc attack's OnAttackHit event as a
                            // single-target HitInfo.
                            _player.Attack.ArcAttack.OnAttackHit?.Invoke(new HitInfo()
                            {
                                Targets = new LivingEntity[] { entity },
                            });
                        }
                }

                index++;
            }
        }

        /// <summary>
        /// Spawns one pooled SwordEnergy per blade, placed a full range beyond the blade along the
        /// centre-to-blade direction; needs an initialized player.
        /// </summary>
        public void FireSwordEnergy()
        {
            var weapon = _player!.WeaponHandler.CurrentWeapon;
            var range = _player.Stat.AttackRange.Value * weapon.Data.Stat.AttackRange;
            var damage = _player.GetWeaponDamage();
            var hitCount = _player.PlayerStat.GetMaxHitMultiplier(weapon.RankController.RankData.AttackableTarget);
            foreach (var sprite in _sprites)
            {
                var direction = ((Vector2)sprite.transform.position - _player.CenterPos).normalized;
                var spawnPos = (Vector2)sprite.transform.position + direction * range;
                // Atan2 gives the outward angle, so the projectile's right axis points away from
                // the player.
                var spawnRot = Quaternion.Euler(0, 0, Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg);
                var sword = PoolManager.Get(_swordEnergy.Value, spawnPos, spawnRot);
                sword.GetComponent<SwordEnergy>()
                    .Initialize(_player, damage, range, weapon.Data.Stat.AttackArc, hitCount);
            }
        }

        private void UpdateChildren(float angle)
        {
            var count = transform.childCount;
            for (var i = 0; i < _sprites.Count; i++)
            {
                // Spacing comes from transform.childCount, so with 2 children the blades sit 180°
                // apart and with 3 children 120° apart.
                var currentAngle = angle + i * (360f / count);
                var spriteTransform = _sprites[i].transform;
                // Y is scaled by sin(floorAngle): at 45° a radius-5 orbit becomes an ellipse 5
                // wide and about 3.54 tall; the inverse rotation keeps this ellipse on world axes
                // even when the brain is rotated.
                spriteTransform.localPosition = Quaternion.Inverse(transform.rotation) * new Vector2(
                    Mathf.Cos(currentAngle * Mathf.Deg2Rad) * Radius,
                    Mathf.Sin(currentAngle * Mathf.Deg2Rad) * Radius *
                    Mathf.Sin(floorAngle * Mathf.Deg2Rad));
                // 57.29578 converts radians to degrees; the -90 turns the sprite's up axis, rather
                // than its right axis, outward along the radius.
                spriteTransform.rotation =
                    Quaternion.Euler(0, 0, -90 + Mathf.Atan2(spriteTransform.localPosition.y, spriteTransform.localPosition.x) * 57.29578f);

                if (_spriteAfterimages.ContainsKey(_sprites[i]))
                {
                    // Afterimages receive the blade's pose every frame so their trails follow the
                    // orbit.
                    _spriteAfterimages[_sprites[i]].CurrentRootOffset = spriteTransform.localPosition;
                    _spriteAfterimages[_sprites[i]].CurrentRootRotation = spriteTransform.rotation;
                }
            }
        }
    }
}
