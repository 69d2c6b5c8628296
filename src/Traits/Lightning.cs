/*
 * Runs a pooled lightning strike that plays its hit effect, sound and camera shake wherever it
 * runs, applies damage only on the server and returns itself to the pool after two seconds.
 * Initialize picks either a single-target strike or, for an unchained hit with a positive radius,
 * an area strike around the hit position. The token source for the return timer is shared with the
 * pool callbacks. Those callbacks cancel and dispose it on spawn and despawn, which stops a timer
 * left over from an earlier use.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using CyvaVan.Data;
using UnityEngine;
using ItemManagerUnsafe;
using CyvaVan.Util;
using Mirror;

namespace Traits
{
    public class Lightning : MonoBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
    {
        private const float ReturnToPoolDelay = 2f;

        private readonly LazyAddressable<GameObject> _lightningHitEffect = new("LightningHitEffect");

        private readonly LazyResource<GameObject> _blueLightningEffect =
            "Prefab/TraitEffect/Mjolnir/GroundedBlueLightningEffect";

        private CancellationTokenSource _returnToPoolCts;

        /// <summary>
        /// Damage coefficient from Initialize; it is multiplied with the attacker's base attack
        /// damage and reset to 0 on despawn.
        /// </summary>
        private float Damage { get; set; }

        /// <summary>
        /// Static, so these area effect assets are shared by all instances, unlike the per-instance
        /// hit effects above.
        /// </summary>
        private static readonly LazyAddressable<GameObject> AreaLightning = new("AreaLightning");
        private static readonly LazyAddressable<GameObject> AreaBlueLightning = new("AreaBlueLightning");

        public void OnSpawned()
        {
            if (_returnToPoolCts != null)
            {
                _returnToPoolCts.Cancel();
                _returnToPoolCts.Dispose();
                _returnToPoolCts = null;
            }
        }

        public void OnDespawned()
        {
            if (_returnToPoolCts != null)
            {
                _returnToPoolCts.Cancel();
                _returnToPoolCts.Dispose();
                _returnToPoolCts = null;
            }

            Damage = 0f;
        }

        public void Initialize(LivingEntity attacker, LivingEntity target, float damage, int chainCount, Vector2 hitPos,
            float radius)
        {
            Damage = damage;
            // Area damage applies only to an unchained strike; any chainCount above 0 takes the
            // single-target path even when radius is positive.
            if (radius > 0 && chainCount == 0)
                SetupEvent(attacker, target, chainCount, hitPos, radius);
            else
                SetupEvent(attacker, target, chainCount, hitPos);

            // Linked to destroyCancellationToken, so destroying the object also cancels the
            // pending return.
            _returnToPoolCts =
                CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            ReturnToPoolAfterDelay(_returnToPoolCts.Token).Forget();
        }

        private async UniTask ReturnToPoolAfterDelay(CancellationToken cancellationToken = default)
        {
            try
            {
                // The 2 s constant becomes a 2000 ms delay.
                await UniTask.Delay((int)(ReturnToPoolDelay * 1000), cancellationToken: cancellationToken);
                if (gameObject != null)
                {
                    gameObject.ReturnToPool();
                }
            }
            catch (System.OperationCanceledException)
            {
                // 취소됨
            }
            finally
            {
                // Cleared after both completion and cancellation.
                _returnToPoolCts = null;
            }
        }

        /// <summary>
        /// 단일 대상 번개: 공격력 * Damage * 2 데미지, 푸른 번개는 * 4
        /// </summary>
        private void SetupEvent(LivingEntity attacker, LivingEntity target, int chainCount, Vector2 hitPos)
        {
            if (attacker == null || target == null)
                return;

            var isBlueLightning = false;
            // Only a Player attacker can produce blue lightning, read from its trait holder.
            if (attacker is Player p)
                isBlueLightning = p.TraitHolder.IsBlueLightning;

            NetworkSingleton<EffectManager>.Instance.CreateEffect(
                isBlueLightning ? _blueLightningEffect.Value : _lightningHitEffect.Value,
                hitPos);

            // Shakes only on the machine whose local player cast the strike.
            if (attacker == PlayerManager.Local.Player)
                ShakeCamera.Instance.GoShake(0.8f, 0.3f);

            SoundManager.Instance.PlaySound(new SoundData()
            {
                SoundEnum = SoundEnum.LightningStrike,
                Position = hitPos,
                Volume = 1,
                AudioType = AudioType.SFX,
                MaxDistance = 8,
                MinDistance = 0.2f,
                IsRandomPitch = true
            });

            // This event carries the Damage coefficient, not the computed damage, and fires on
            // every instance before the server check.
            GameEvent.Invoke(new InGameEvent.LivingEntity.LightningStrikeEvent
            {
                Attacker = attacker,
                Target = target,
                Damage = Damage,
                ChainCount = chainCount,
                HitPos = hitPos
            });

            // The effect, sound and event above run everywhere; only the server applies damage.
            if (!NetworkServer.active) return;

            // Example: base attack 10 and Damage 1.5 give 10 * 3 = 30, or 10 * 6 = 60 for blue
            // lightning; a same-team target then takes half, 15 or 30.
            var damage = attacker.Stat.AttackDamage.BaseValue * (isBlueLightning ? Damage * 4 : Damage * 2);
            var damageType = isBlueLightning ? DamageType.BlueLightning : DamageType.Lightning;

            if (target.Team == attacker.Team)
                damage *= 0.5f;
            target.TakeDamage(new AttackEvent(attacker, damage, damageType));
        }

        /// <summary>
        /// 광역 번개: 반경 안의 공격 대상 모두에게 데미지
        /// </summary>
        private void SetupEvent(LivingEntity attacker, LivingEntity target, int chainCount, Vector2 hitPos,
            float radius)
        {
            // Unlike the single-target path, a null target does not stop the area strike.
            if (attacker == null)
                return;

            var isBlueLightning = false;
            if (attacker is Player p)
                isBlueLightning = p.TraitHolder.IsBlueLightning;


            var effect = NetworkSingleton<EffectManager>.Instance.CreateEffect(
                isBlueLightning ? AreaBlueLightning.Value : AreaLightning.Value, hitPos);
            // The effect is scaled to the diameter, so radius 1.5 gives scale 3.
            effect.transform.localScale = new Vector3(radius * 2, radius * 2, 1);

            if (attacker == PlayerManager.Local.Player)
                ShakeCamera.Instance.GoShake(0.8f, 0.3f);

            SoundManager.Instance.PlaySound(new SoundData()
            {
                SoundEnum = SoundEnum.LightningStrike,
                Position = hitPos,
                Volume = 1,
                AudioType = AudioType.SFX,
                MaxDistance = 8,
                MinDistance = 0.2f,
                IsRandomPitch = true
            });


            if (!NetworkServer.active) return;
            // The search gets the attacker's attack targets and the radius around the hit
            // position; the attacker itself is skipped below.
            var hitEntities = Helpers.EntitySearcher.FindEntitiesInRange(hitPos, attacker.AttackTargets, radius);
            foreach (var entity in hitEntities)
            {
                if (entity == attacker)
                    continue;

                if (entity is LivingEntity l)
                {
                    var damage = attacker.Stat.AttackDamage.BaseValue * (isBlueLightning ? Damage * 4 : Damage * 2);

                    // Here the event carries the computed per-entity damage, taken before the
                    // same-team halving.
                    GameEvent.Invoke(new InGameEvent.LivingEntity.LightningStrikeEvent
                    {
                        Attacker = attacker,
                        Target = l,
                        Damage = damage,
                        ChainCount = chainCount,
                        HitPos = hitPos
                    });
                    var damageType = isBlueLightning ? DamageType.BlueLightning : DamageType.Lightning;

                    if (entity.Team == attacker.Team)
                        damage *= 0.5f;
                    l.TakeDamage(new AttackEvent(attacker, damage, damageType));
                }
            }
        }
    }
}
