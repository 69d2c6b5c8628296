/*
 * Spawns a monster by id and turns it into a temporary zombie-team summon that targets enemies. On
 * the server, Initialize waits, spawns the monster, converts it, then has remote clients run the
 * same conversion by RPC. Each side keeps the converted LivingEntity, the values captured before
 * conversion, and a cancellation source tied to the pool lifecycle. Clients play the rise
 * animation, swap materials and tint the hp bar, while the server slows the summon and drains its
 * health each second. A self-removing death handler undoes the conversion and cancels the running
 * tasks, and OnSpawned must run before Initialize because every task uses its token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using ZLinq;
using DG.Tweening;
using CyvaVan.Util;
using Mirror;
using UnityEngine;
using UnityEngine.AI;

namespace Traits
{
    public class NecromancySpawner : NetworkBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
    {
        /// <summary>
        /// Created in OnSpawned and cancelled by OnDespawned or by the summon's death; its token
        /// stops every async task started here.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private static readonly LazyResource<Effect> NecromancySpawnEffect = new("Prefab/TraitEffect/Necromancy/NecromancySpawnEffect");
        private static readonly LazyResource<Effect> Effect = new("Prefab/TraitEffect/Necromancy/NecromancyEffect");
        private static readonly LazyResource<Effect> GroundedEffect = new("Prefab/TraitEffect/Necromancy/NecromancyGroundedEffect");
        private static LazyResource<Material> NecromancyMaterial { get; } = new("Material/Traits/Necromancy/Necromancy");
        private static readonly LazyResource<NecromancyParameter> Parameter = new("SO/Traits/Necromancy/NecromancyParameter");
        /// <summary>
        /// Static, so it holds the value from the latest Initialize call and is read when the
        /// server applies the speed modifier.
        /// </summary>
        private static float _entitySpeedMultiplier;
        
        /// <summary>
        /// Shader property ids cached once for the per-renderer material parameters set below.
        /// </summary>
        private static readonly int VerticalTextureCount = Shader.PropertyToID("_VerticalTextureCount");
        private static readonly int HorizontalTextureCount = Shader.PropertyToID("_HorizontalTextureCount");
        private static readonly int CurrentTextureCount = Shader.PropertyToID("_CurrentTextureCount");
        private static readonly int Progress = Shader.PropertyToID("_Progress");
        private static readonly int AlphaProgress1 = Shader.PropertyToID("_AlphaProgress");

        private string EntityId { get; set; }
        /// <summary>
        /// The converted summon; it stays null when the spawned entity is not a LivingEntity, and
        /// then no effects, timer or death handling are set up.
        /// </summary>
        private LivingEntity _livingEntity;
        
        public override void OnStartClient()
        {
            base.OnStartClient();
            // Runs on every client when this spawner appears and plays the spawn effect at its
            // position.
            NetworkSingleton<EffectManager>.Instance.CreateEffect(NecromancySpawnEffect.Value.gameObject, transform.position, Quaternion.identity, default, -1f, null, Vector2.zero, Items.ValueModifyType.Fix, -1f, Items.ValueModifyType.Fix, 0f);
        }

        public void OnSpawned()
        {
            // Linked to destroyCancellationToken so the tasks also stop if the object is destroyed
            // rather than despawned.
            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        }

        [Server]
        public void Initialize(string dataId, float entityDuration, float entitySpeedMultiplier, Player owner)
        {
            EntityId = dataId;
            _entitySpeedMultiplier = entitySpeedMultiplier;
            // Fire-and-forget: the spawn happens after a delay, so Initialize returns before the
            // entity exists.
            SpawnNecromancyEntity(dataId, entityDuration, owner).Forget();
        }

        [ClientRpc]
        private void RpcSpawnNecromancyEntity(Entity necromancyEntity, Vector3 pos, float entityDuration, Player owner)
        {
            // On a host the server already ran the conversion in SpawnNecromancyEntity, so it is
            // skipped here to avoid running it twice.
            if (NetworkServer.active)
            {
                return;
            }

            InternalSpawnNecromancyEntity(necromancyEntity, pos, entityDuration, owner);
        }
        private void InternalSpawnNecromancyEntity(Entity necromancyEntity, Vector3 pos, float entityDuration, Player owner)
        {
            if (necromancyEntity is LivingEntity livingEntity)
            {
                _livingEntity = livingEntity;
            }

            // Targets, type and team change only while the entity is unregistered, and afterwards
            // it is registered again with the new values.
            necromancyEntity.Unregister();
            
            necromancyEntity.AttackTargets = EntityType.Enemy;
            necromancyEntity.EntityType = EntityType.Zombie;
            necromancyEntity.Team = TeamType.Zombie;

            if (necromancyEntity.TryGetComponent<Attacks.MonsterArcAttack>(out Attacks.MonsterArcAttack arc))
            {
                arc.TargetType = EntityType.Enemy;
            }
            
            necromancyEntity.Register();

            if (necromancyEntity.TryGetComponent(out Enemy enemy))
            {
                enemy.SearchTarget.OnSpawned();
            }

            // Only projectile attacks whose data uses enemy bullets are switched, and other bullet
            // types stay as they are.
            if (necromancyEntity.TryGetComponent(out Attacks.ProjectileAttack projectileAttack) &&
                projectileAttack.Data.BulletType == BulletType.EnemyBullet)
            {
                projectileAttack.BulletType = BulletType.NecromancyBullet;
            }

            // Defaults used when the entity has no NavMeshAgent; otherwise the agent's own values
            // are captured before they are replaced, so the death handler can restore them.
            var prevType = ObstacleAvoidanceType.NoObstacleAvoidance;
            var prevAgentId = -1;
            if (necromancyEntity.TryGetComponent(out NavMeshAgent agent))
            {
                prevAgentId = agent.agentTypeID;
                agent.agentTypeID = agent.agentTypeID = NavMesh.GetSettingsByIndex(2).agentTypeID;
                prevType = agent.obstacleAvoidanceType;
                agent.obstacleAvoidanceType = ObstacleAvoidanceType.NoObstacleAvoidance;
            }

            // Non-living entities keep the team change but get no effects, timer or death cleanup.
            if (_livingEntity == null)
            {
                return;
            }
            
            // Captured so the death handler can put isFixed back to what it was.
            var prevIsFixed = _livingEntity.isFixed;
            _livingEntity.isFixed = true;
            
            NecromancyEffect necromancyEffect = null;
            SpriteRenderer[] spritesRenderers = Array.Empty<SpriteRenderer>();
            var materialDict = new Dictionary<SpriteRenderer, Material>();
            // Visual work runs only where a client is active, which includes a host.
            if (NetworkClient.active)
            {
                // The effect is attached to the summon, offset half a unit down, and lasts for the
                // summon's duration.
                necromancyEffect = NetworkSingleton<EffectManager>.Instance
                    .CreateEffect(Effect.Value.gameObject, pos, Quaternion.identity, default, entityDuration,
                        necromancyEntity.gameObject, Vector2.down * 0.5f)
                    .GetComponent<NecromancyEffect>();
                // Shadow sprites and minimap-layer sprites keep their own materials.
                spritesRenderers = necromancyEntity.GetComponentsInChildren<SpriteRenderer>()
                    .Where(sprite => !sprite.TryGetComponent(out ShadowSprite _))
                    .Where(sprite => sprite.gameObject.layer != LayerMask.NameToLayer("MiniMap")).ToArray();
                foreach (var spriteRenderer in spritesRenderers)
                {
                    // Original shared materials are stored here so the death handler can restore
                    // them.
                    materialDict[spriteRenderer] = spriteRenderer.sharedMaterial;
                    spriteRenderer.sharedMaterial = NecromancyMaterial;
                    // Reading material gives this renderer its own instance, so the float
                    // parameters set next affect only this sprite.
                    if (spriteRenderer.material.mainTexture is Texture2D texture)
                    {
                        // Frame grid size comes from the sheet and sprite sizes; for example, a
                        // 512-pixel-tall texture with 128-pixel-tall sprites gives 4 rows.
                        var verticalTextureCount = texture.height / (float)spriteRenderer.sprite.rect.height;
                        spriteRenderer.material.SetFloat(VerticalTextureCount, verticalTextureCount);
                        var horizontalTextureCount = texture.width / (float)spriteRenderer.sprite.rect.width;
                        spriteRenderer.material.SetFloat(HorizontalTextureCount, horizontalTextureCount);
                        FadeProgress(spriteRenderer, _cancellationTokenSource.Token).Forget();
                        AlphaProgress(spriteRenderer, _cancellationTokenSource.Token).Forget();
                    }
                }

                // Declared before it is assigned so the lambda can unsubscribe itself after its
                // first call.
                Action onHpSliderInitialized = null;
                onHpSliderInitialized = () =>
                {
                    if (_livingEntity.HpSlider != null)
                    {
                        HPSliderCanvas hpSlider = _livingEntity.HpSlider;
                        // The local player's summons get one bar color and all other players'
                        // summons get another, with team coloring turned off.
                        var teamColor = owner.isLocalPlayer
                            ? new Color32(0x55, 0xCD, 0x20, 0xFF)
                            : new Color32(0xE9, 0xE9, 0xE9, 0xFF);
                        hpSlider._hpSlider.SetFixed(true);
                        hpSlider._hpSlider.UseTeamColor = false;
                        hpSlider._hpSlider.SetHpBarColor(teamColor);
                    }

                    _livingEntity.OnHpSliderInitialized -= onHpSliderInitialized;
                };
                _livingEntity.OnHpSliderInitialized += onHpSliderInitialized;
                
                SpawnAnimationTask(_livingEntity, _cancellationTokenSource.Token).Forget();
            }
            
            if (NetworkServer.active)
            {
                // The speed multiplier is tagged with this component as its source so the death
                // handler can remove it by source.
                _livingEntity.Stat.MoveSpeed.AddStatModifier(new StatModifierMultiplicative(this, _entitySpeedMultiplier));
                // Only the server drains health, so the summon's lifetime is decided in one place.
                ReleaseTask(_livingEntity, entityDuration, _cancellationTokenSource.Token).Forget();
            }
            
            // Self-unsubscribing, so the cleanup runs once for each conversion.
            LivingEntity.OnDeathDelegate onClientDead = null;
            onClientDead = attackEvent =>
            {
                if (NetworkServer.active)
                {
                    // Removes the stat modifiers tagged with this component as their source.
                    _livingEntity.Stat.MoveSpeed.RemoveStatModifierFromSource(this);
                    _livingEntity.Stat.MaxHealth.RemoveStatModifierFromSource(this);
                    _livingEntity.Stat.AttackDamage.RemoveStatModifierFromSource(this);
                }
                _livingEntity.OnClientDeadEvent -= onClientDead;
                _livingEntity.isFixed = prevIsFixed;

                if (NetworkClient.active)
                {
                    necromancyEffect?.Release();
                    foreach (var spriteRenderer in spritesRenderers)
                    {
                        spriteRenderer.sharedMaterial = materialDict[spriteRenderer];
                    }
                }
                if (_livingEntity.TryGetComponent(out NavMeshAgent nav))
                {
                    nav.agentTypeID = prevAgentId;
                    nav.obstacleAvoidanceType = prevType;
                }

                if (necromancyEntity.TryGetComponent(out Attacks.MonsterArcAttack arcAttack))
                {
                    arcAttack.ResetTargetType();
                }

                // Stops the fade, alpha, spawn-animation and release tasks that are still running
                // for this summon.
                _cancellationTokenSource.Cancel();
            };
            _livingEntity.OnClientDeadEvent += onClientDead;
        }
        
        /// <summary>
        /// Drives the sheet-frame and progress parameters during the rise part of the spawn
        /// (SpawnDuration minus DropDuration), then resets the grid to a single frame. When the
        /// token is cancelled, the yield throws, so the reset is skipped.
        /// </summary>
        private static async UniTask FadeProgress(SpriteRenderer renderer, CancellationToken token)
        {
            float timer = 0f;
            var duration = Parameter.Value.SpawnDuration - Parameter.Value.DropDuration;
            while (timer < duration)
            {
                timer += Time.deltaTime;
                // The current frame index is the number after the last underscore in the sprite
                // name, so "Walk_3" gives 3; names without a numeric suffix only advance the
                // timer.
                var segment = renderer.sprite.name.Split('_');
                if (int.TryParse(segment[^1], out var result))
                {
                    renderer.material.SetFloat(CurrentTextureCount, result);
                    var fade = Parameter.Value.JumpCurve.Evaluate(timer / duration);
                    renderer.material.SetFloat(Progress, fade);
                }
                
                await UniTask.Yield(token);
            }
            renderer.material.SetFloat(VerticalTextureCount, 1);
            renderer.material.SetFloat(HorizontalTextureCount, 1);
            renderer.material.SetFloat(CurrentTextureCount, 0);
        }

        /// <summary>
        /// Raises the alpha parameter from 0 to about 1 over the whole SpawnDuration.
        /// </summary>
        private static async UniTask AlphaProgress(Renderer spriteRenderer, CancellationToken token)
        {
            float timer = 0f;
            var duration = Parameter.Value.SpawnDuration;
            while (timer < duration)
            {
                timer += Time.deltaTime;
                var fade = timer / duration;
                spriteRenderer.material.SetFloat(AlphaProgress1, fade);
                await UniTask.Yield(token);
            }
        }

        /// <summary>
        /// Deals MaxHealth / duration once per second with no attacker, knockback, effect or text,
        /// then a final hit equal to the remaining health. With a duration of 5 and 100 max health,
        /// five ticks of 20 land at 1 to 5 seconds; with a duration of 2.5, ticks land at 1, 2 and
        /// 3 seconds before the final hit.
        /// </summary>
        private static async UniTask ReleaseTask(LivingEntity livingEntity, float duration, CancellationToken token)
        {
            float timer = 0f;
            float tick = 1;
            while (timer < duration)
            {
                await UniTask.Delay(TimeSpan.FromSeconds(tick), cancellationToken: token);
                timer += tick;
                livingEntity.TakeDamage(new AttackEventBuilder(null, livingEntity.Stat.MaxHealth.Value / duration)
                    .SetKnockBackTime(0f)
                    .SetIgnoreEffect(true)
                    .SetIgnoreText(true)
                    .Build());
            }
            livingEntity.TakeDamage(new AttackEventBuilder(null, livingEntity.Health)
                .SetKnockBackTime(0f)
                .SetIgnoreEffect(true)
                .SetIgnoreText(true)
                .Build());
        }
        
        /// <summary>
        /// Starts the sprite twice the center offset below rest, tweens it to SpawnHeight above
        /// rest during the rise, then drops it back during DropDuration. For example, rest 0.5,
        /// offset 0.5 and height 1 give -0.5, then 1.5, then 0.5. The entity stays frozen until the
        /// tween ends.
        /// </summary>
        private static async UniTask SpawnAnimationTask(LivingEntity target, CancellationToken token)
        {
            target.IsFreeze = true;
            
            var parameter = Parameter.Value;
            Vector3 localPos = target.SpriteTransform.localPosition;
            var endSpriteYPos = localPos.y;
            var beginSpriteYPos = localPos.y + parameter.SpawnHeight;
            localPos.y -= target.CenterOffset.y * 2;
            target.SpriteTransform.localPosition = localPos;

            var sequence = DOTween.Sequence();
            sequence.Append(target.SpriteTransform.DOLocalMoveY(beginSpriteYPos, parameter.SpawnDuration - parameter.DropDuration).SetEase(parameter.JumpCurve));
            sequence.Append(target.SpriteTransform.DOLocalMoveY(endSpriteYPos, parameter.DropDuration).SetEase(parameter.DropCurve));
            sequence.AppendCallback(() =>
            {
                if (target.IsFreeze)
                {
                    target.IsFreeze = false;
                }
            });
            
            // The grounded effect fires at the jump curve's second key time scaled by
            // SpawnDuration, for example 0.8 × 1.5 s = 1.2 s, so the curve needs at least two
            // keys. Cancellation stops this wait but not the tween.
            await UniTask.WaitForSeconds(Parameter.Value.JumpCurve.keys[1].time * Parameter.Value.SpawnDuration, cancellationToken: token);

            var groundPos = target.transform.position;
            NetworkSingleton<EffectManager>.Instance.CreateEffect(GroundedEffect.Value.gameObject, groundPos, Quaternion.identity, default, -1, null, Vector2.zero, Items.ValueModifyType.Fix, -1f, Items.ValueModifyType.Fix, 0f);
        }
        
        private async UniTask SpawnNecromancyEntity(string id, float duration, Player owner)
        {
            // Half a second passes before the monster appears, and despawning during that time
            // cancels the spawn.
            await UniTask.WaitForSeconds(0.5f, cancellationToken: _cancellationTokenSource.Token);
            var spawnEntity = WaveManager.SpawnMonster(id, transform.position, SummonType.Manager, PingType.None);
            
            if (spawnEntity is LivingEntity livingEntity)
            {
                _livingEntity = livingEntity;
            }
            // The server converts the entity first, then the RPC repeats the conversion on remote
            // clients.
            InternalSpawnNecromancyEntity(spawnEntity, transform.position, duration, owner);
            RpcSpawnNecromancyEntity(spawnEntity, transform.position, duration, owner);
        }

        public void OnDespawned()
        {
            // Stops all running tasks and frees the source; OnSpawned creates a new one the next
            // time the object is reused.
            _cancellationTokenSource.Cancel();
            _cancellationTokenSource.Dispose();
        }
    }
}
