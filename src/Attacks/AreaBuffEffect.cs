/*
 * Turns the arc attack into a team buff around the caster. Each attack plays a particle effect
 * sized to the attack-range stat and an optional sound on every instance. Then, only on the
 * server, it buffs each teammate in range through the required EnemyBuffHandle. AttackTarget is
 * overridden so targets go to the buff handle instead of the base attack, skipping those the
 * entity cannot buff.
 */
using Data;
using Mirror;
using UnityEngine;

namespace Attacks
{
    [RequireComponent(typeof(EnemyBuffHandle))]
    public class AreaBuffEffect : MonsterArcAttack
    {
        private EnemyBuffHandle _enemyBuffHandle;

        [SerializeField] protected SoundEnum _soundEnum;
        [SerializeField] protected GameObject _particleEffectPrefab;
        [SerializeField] protected Transform _effectTransform;
        
        protected override void Awake()
        {
            _enemyBuffHandle = GetComponent<EnemyBuffHandle>();
            base.Awake();
        }

        protected override bool AttackTarget(Entity target)
        {
            if (!CurrentEntity.CanBuff(target)) return false;
            
            _enemyBuffHandle.BuffTarget(target);
            return true;
        }

        protected override void OnAttack(Vector2 direction)
        {
            // Runs before the server check, so clients also show the effect and hear the sound.
            PlayEffect(Vector2.zero);
            
            
            if (!NetworkServer.active) return;
            // The radius comes from the live AttackRange stat, not the serialized range field,
            // which here only drives the gizmo.
            var zoneList = CurrentEntity.GetTeamInRange(CurrentEntity.Stat.AttackRange.Value);

            foreach (var target in zoneList)
            {
                if (target == CurrentEntity) continue;
                AttackTarget(target);
            }
        }
        
        protected virtual void PlayEffect(Vector2 direction)
        {
            if (_particleEffectPrefab != null)
            {
                // NOTE: 이펙트 생성
                var instance = NetworkSingleton<EffectManager>.Instance.CreateEffect(_particleEffectPrefab, _effectTransform.position, direction);
                var tf = instance.transform;
                
                // NOTE: 파티클의 radius 값을 range에 맞게 변경
                var shape = tf.GetComponent<ParticleSystem>().shape;

                // Emitter radius and child scale both follow AttackRange: with range 3 the shape
                // radius is 3 and each child is scaled to (3, 3, 3).
                shape.radius = CurrentEntity.Stat.AttackRange.Value;

                foreach (Transform child in tf)
                {
                    child.localScale =
                        Vector3.one * CurrentEntity.Stat.AttackRange.Value; // 범위에 맞게 이펙트 크기 조절
                }
            }
            
            // SoundEnum.None turns the sound off.
            if (_soundEnum != SoundEnum.None)
                MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
                {
                    SoundEnum = _soundEnum,
                    Volume = 1f,
                    MinDistance = 3,
                    Position = _effectTransform.position
                });
        }
        
        protected override void OnDrawGizmosSelected()
        {
            if (CenterPos == null) return;

            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere(CenterPos.position, range);
        }
    }
}
