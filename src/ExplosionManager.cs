/*
 * Turns an explosion request into synced visuals and server-side damage. Every CreateExplosion
 * overload ends in a command that runs on the server. It first tells all clients to play the
 * pooled particle and sound. It then gathers targets inside an ellipse flattened by YRatio, pushes
 * nearby non-player items and schedules damage for each target a few frames apart. Players are
 * queried separately with the layer mask ignored, and the hit points from both queries feed the
 * damage step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Mirror;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Jobs;
using Random = UnityEngine.Random;

[SingletonLifeTime(LifeTime.Scene)]
public class ExplosionManager : NetworkSingleton<ExplosionManager>
{
    [SerializeField] private ParticleSystem explosionPrefab;
    [SerializeField] private ParticleSystem devilExplosionPrefab;
    [SerializeField] private ParticleSystem angelExplosionPrefab;

    // Constants
    private const float RangePerDamage = 0.75f;
    /// <summary>
    /// Bot-on-bot hits are scaled by this ratio and then capped at 30 in CalculateDamageAndApply.
    /// </summary>
    private const float MinDamageRatio = 0.5f;
    private const float DefaultSoundVolume = 1f;
    private const float DefaultSoundMinDistance = 0.5f;
    private const float ExplosionGroundRotation = 50f;
    /// <summary>
    /// Cosine of 50 degrees, about 0.643. ExplosionJob divides vertical offsets by it and
    /// LuciferRange's gizmo squashes its circle by it, which gives an ellipse whose vertical reach
    /// is about 64% of the horizontal one.
    /// </summary>
    public static readonly float YRatio = Mathf.Abs(Mathf.Cos(ExplosionGroundRotation * Mathf.Deg2Rad));


    #region Explosion

    public void CreateExplosion(Entity attacker, Vector3 position, float damage, float range, EntityType targetType = EntityType.All,
        TeamType targetTeam = TeamType.None, Color explosionColor = default, ExplosionType explosionType = ExplosionType.None)
    {
        // default(Color) is transparent black, so that value is read as "no color given" and
        // becomes white; a caller cannot ask for transparent black.
        explosionColor = explosionColor == default ? Color.white : explosionColor;

        CmdCreateExplosion(attacker, position, damage, range, targetType, targetTeam, explosionColor, explosionType);
    }
    public void CreateExplosion(Entity attacker, Vector3 position, float damage,EntityType targetType = EntityType.All,
        TeamType targetTeam = TeamType.None, Color explosionColor = default)
    {
        // Range grows linearly with damage, e.g. damage 20 gives range 15. No explosion type is
        // forwarded, so this overload always plays the plain effect.
        var range = damage * RangePerDamage;

        // Draws a one-second debug line from the attacker to the blast point; it reads
        // attacker.transform, so this overload needs a non-null attacker.
        Debug.DrawLine(attacker.transform.position, position, Color.red, 1f);
        CreateExplosion(attacker, position, damage, range, targetType, targetTeam, explosionColor);
    }

    public void CreateExplosion(AttackEvent attackEvent, Vector3 position, float range, Color explosionColor = default,
        EntityType targetType = EntityType.All,
        TeamType targetTeam = TeamType.None)
    {
        CreateExplosion(attackEvent.attacker, position, attackEvent.damage, range, targetType, targetTeam, explosionColor);
    }

    /// <summary>
    /// Because requiresAuthority is false, any client may call this, and the body runs on the
    /// server; the visual RPC goes out before any target lookup.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdCreateExplosion(Entity attacker, Vector3 position, float damage, float range, EntityType targetType,
        TeamType targetTeam, Color explosionColor, ExplosionType explosionType)
    {
        RpcCreateExplosion(attacker, position, damage, range, explosionColor, explosionType);

        var allTargets = new List<Entity>();
        var allTargetDatas = new Dictionary<Entity, Vector3>();

        if (targetType.HasAnyFlag(EntityType.Player))
        {
            // The hit point returned for each target is kept for the knock-back direction and the
            // effect position.
            var targets = EntityManager.GetAttackTargetsAndPointInRange(EntityType.Player, range, position, YRatio, ignoreLayerMask: true);
            if (targets.Count > 0)
            {
                allTargets.AddRange(targets.Keys);
                foreach (var keyValuePair in targets)
                {
                    allTargetDatas[keyValuePair.Key] = keyValuePair.Value;
                }
            }
        }

        // Clearing the Player flag keeps players out of the second, layer-masked query, so they
        // are not gathered twice.
        targetType &= ~EntityType.Player;

        var targetsInRange = EntityManager.GetAttackTargetsAndPointInRange(targetType, range, position, YRatio, ignoreLayerMask: false);

        if (targetsInRange.Count > 0)
        {
            allTargets.AddRange(targetsInRange.Keys);
            foreach (var keyValuePair in targetsInRange)
            {
                allTargetDatas[keyValuePair.Key] = keyValuePair.Value;
            }
        }

        #region Item Kick

        var items = ItemManager.GetItemsInRange(position, range);
        foreach (var item in items)
        {
            // Player items are skipped, and the others are pushed away from the center with force
            // 0.1 × range, e.g. range 5 gives a push of length 0.5.
            if (item.isPlayerItem) continue;
            var direction = (item.transform.position - position).normalized;
            var force = range * 0.1f * direction;
            item.RpcOnKick(attacker as LivingEntity, force);
        }

        #endregion

        foreach (var entity in allTargets)
        {
            // Each target is handled fire-and-forget with its own random frame delay, so damage
            // from one blast lands over several frames.
            CalculateDamageAndApply(attacker, position, damage, range, explosionType, entity, allTargetDatas).Forget();
        }
    }

    private static async UniTaskVoid CalculateDamageAndApply(Entity attacker, Vector3 position, float damage, float range,
        ExplosionType explosionType, Entity entity, Dictionary<Entity, Vector3> allTargetDatas)
    {
        // The integer Random.Range excludes its upper bound, so the delay is 0 to 4 frames.
        await UniTask.DelayFrame(Random.Range(0, 5));

        var finalDamage = damage;

        if (entity is not LivingEntity livingEntity) return;

        // Only players honor invincibility here; other living entities still get the damage event.
        if (livingEntity is Player && livingEntity.IsInvincible) return;

        if (entity.Team == TeamType.Bot && attacker.Team == TeamType.Bot)
        {
            // When a bot hits a bot, damage 100 becomes min(50, 30) = 30, and damage 40 becomes
            // 20.
            finalDamage = Mathf.Min(MinDamageRatio * finalDamage, 30f);
        }

        if (!allTargetDatas.TryGetValue(entity, out var effectPosition))
        {
            effectPosition = entity.transform.position;
        }

        var damageType = explosionType == ExplosionType.Devil
            ? DamageType.Debuff | DamageType.Explosion
            : DamageType.Explosion;

        // Knock-back points from the blast center to the hit point, with strength 0.6 × range,
        // e.g. range 5 gives 3.
        var moveVector = (effectPosition - position).normalized;

        livingEntity.TakeDamage(new AttackEvent
        {
            damage = finalDamage,
            attacker = attacker,
            damageType = damageType,
            knockBackTime = 0.3f,
            direction = moveVector,
            strength = 1.2f * range / 2,
            position = effectPosition
        });
    }

    [ClientRpc]
    private void RpcCreateExplosion(Entity attacker, Vector3 position, float damage, float range, Color explosionColor, ExplosionType explosionType)
    {
        try
        {
            var particle = explosionType switch
            {
                ExplosionType.Devil => PoolManager.Get(devilExplosionPrefab, position),
                ExplosionType.Angel => PoolManager.Get(angelExplosionPrefab, position),
                _ => PoolManager.Get(explosionPrefab, position)
            };
            
            // startColor is a MinMaxGradient struct, so it is copied, changed and written back
            // through the main module.
            var main = particle.main;
            var startColor = main.startColor;
            startColor.color = explosionColor;
            main.startColor = startColor;

            // The scale equals the diameter, e.g. range 3 gives scale 6.
            particle.transform.localScale = Vector3.one * range * 2f;

            // Loudness and hearing distance scale with range: range 5 gives volume 1, min distance
            // 5 and max distance 15.
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                SoundEnum = SoundEnum.Explosion,
                Volume = 0.2f * range,
                MinDistance = range,
                MaxDistance = range * 3,
                Position = position
            });

            GlobalEvent.ExplosionEvent(attacker as Player, position, range, damage);
        }
        catch (Exception e)
        {
            Debug.LogError($"Error creating explosion effect: {e}");
            // The error is logged with context and then rethrown, so the failure still reaches the
            // caller.
            throw;
        }
    }

    // Jobs and Data Structures
    [BurstCompile]
    private struct ExplosionJob : IJobParallelFor
    {
        [ReadOnly] public NativeArray<Vector3> TargetPositions;
        [ReadOnly] public Vector3 ExplosionPosition;
        [ReadOnly] public float Range;
        [ReadOnly] public float Damage;
        [ReadOnly] public float MinDamageRatio;
        [ReadOnly] public float VerticalMultiplier;
        [WriteOnly] public NativeArray<float> Damages;


        /// <summary>
        /// A target counts as hit when its offset, with y divided by VerticalMultiplier, lies
        /// within Range; hits get the full Damage and misses get 0. Example: with Range 2 and
        /// multiplier 0.643, the offset (0, 1.5) becomes (0, 2.33), which is outside, so its damage
        /// is 0.
        /// </summary>
        public void Execute(int index)
        {
            // The cast to Vector2 drops z, so depth does not affect the hit test.
            var direction = (Vector2)(TargetPositions[index] - ExplosionPosition);
            // Apply vertical multiplier to directly affect the displacement on the Y axis
            direction.y /= VerticalMultiplier;

            var sqrDistance = Vector2.SqrMagnitude(direction);
            var sqrRange = Range * Range;


            if (sqrDistance <= sqrRange)
            {
                Damages[index] = Damage;
                return;
            }

            Damages[index] = 0f;
        }
    }

    ///  porpotional max range
    public static float GetRange(float damage) => damage * RangePerDamage;

    #endregion
}
