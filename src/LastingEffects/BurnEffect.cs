/*
 * Burns the holder with damage that scales with the number of BurnStackEffect instances it holds.
 * On the server, OnCmdApply runs OnUpdate every frame until removal; once a second, OnUpdate
 * computes damage from the stack count, the blue-flame flag and the caps, then deals it. On
 * clients, OnRpcApply plays a sound for the local caster and spawns a normal or blue visual.
 * SpawnEffect attaches that visual to the holder and keeps it scaled to the holder's height
 * through UpdateScaleBurnEffect.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Data;
using Helpers;
using CyvaVan.Data;
using CyvaVan.Util;
using Mirror;
using UnityEngine;

namespace LastingEffects
{
    public class BurnEffect : LastingEffect
    {
        private CancellationTokenSource _effectCancelTokenSource;
        
        private int Stack => Holder.GetEffects<BurnStackEffect>().Count;
        private const float Delay = 1f;
        /// <summary>
        /// Set by OnRpcApply from the caster's trait; OnUpdate and BurnStackEffect read it to
        /// choose the flame damage type.
        /// </summary>
        public bool IsBurningBlue;
        private float _timer;

        private readonly LazyAddressable<GameObject> _blueBurnEffect = new("BlueBurnEffect");
        
        private const float DamagePerStack = 8f;

        public BurnEffect() { }
        
        public BurnEffect(Entity attacker, float duration)
        {
            SetParameters(Database.Search<Data.StatusEffect>("StatusEffect_Burn_03"), attacker, duration);
        }
        
        public override void OnCmdApply()
        {
            _timer = Delay;
            UpdateEventHelper.Create(OnUpdate, cancellationToken: RemoveCancelToken);
        }

        public override void OnRpcApply()
        {
            if(Caster != null && Caster.isLocalPlayer)
            {
                SoundManager.Instance.PlaySound(new SoundData
                {
                    SoundEnum = SoundEnum.Burn,
                    Position = Holder.Entity.CenterPos,
                    Volume = 1f,
                    AudioType = AudioType.SFX,
                    MinDistance = 2f,
                    MaxDistance = 8f
                });
            }
            
            // A null or non-player caster always yields the normal flame.
            if (Caster is Player casterPlayer && casterPlayer.TraitHolder.IsBlueFlame)
            {
                IsBurningBlue = true;
                SpawnEffect(_blueBurnEffect.Value);
            }
            else
            {
                IsBurningBlue = false;
                SpawnEffect(Data.EffectPrefab.Value);
            }
        }

        private void UpdateLastingEffect()
        {
            if (IsBurningBlue)
                SpawnEffect(_blueBurnEffect.Value);
            else
                SpawnEffect(Data.EffectPrefab.Value);
        }
        
        private void SpawnEffect(GameObject effectPrefab)
        {
            // With no prefab, nothing is spawned and the current EffectObject is kept.
            if (effectPrefab == null)
                return;
            
            var effect = NetworkSingleton<EffectManager>.Instance.CreateEffect(effectPrefab, Holder.Entity.CenterPos, Quaternion.identity);
            effect.SetTarget(Holder.Entity.Center, false);
            
            if(Holder.Entity is Player player)
                effect.transform.SetParent(player.PlayerFootTransform);
            
            EffectObject?.Dispose();
            EffectObject = effect;
            
            _effectCancelTokenSource?.Cancel();
            _effectCancelTokenSource?.Dispose();
            // Linked to RemoveCancelToken, so the scale loop ends on removal as well as on the
            // next respawn.
            _effectCancelTokenSource = CancellationTokenSource.CreateLinkedTokenSource(RemoveCancelToken);
            
            UpdateScaleBurnEffect(effect.transform, Holder.Entity, _effectCancelTokenSource.Token).Forget();
            EffectObject.SetDuration(Duration);
        }
        
        private void OnUpdate()
        {
            if (_timer < Delay)
            {
                _timer += Time.deltaTime;
                return;
            }

            var damageType = IsBurningBlue ? DamageType.BlueFlame : DamageType.NormalFlame;
            if (DamageType != DamageType.None)
            {
                // Flags from this effect's own DamageType are merged into the flame type.
                damageType |= DamageType;
            }
            
            int stack = Holder.GetEffects<BurnStackEffect>().Count;
            // For example, 3 stacks give 24, and blue flame raises that by half to 36.
            float damage = DamagePerStack * stack;
            
            int limit = IsBurningBlue ? 15 : 10;
            
            if(IsBurningBlue)
                damage *= 1.5f;
            
            if (Caster is LivingEntity caster)
            {
                // Capped at the caster's base attack times the limit: a base of 4 with normal
                // flame caps at 40, so 6 stacks (48) deal 40.
                damage = Mathf.Min(damage, caster.Stat.AttackDamage.BaseValue * limit);
                // Same-team burns deal a flat 3, and every such tick halves Duration, for example
                // 8, then 4, then 2.
                if (caster.Team == Holder.Entity.Team)
                {
                    damage = 3f;
                    Duration /= 2f;
                }
            }

            Vector2 position = Holder.Entity.CenterPos;
            if (EffectObject is Scripts.Effect.SeperatedEffect seperatedEffect) 
                position =seperatedEffect.GetRandomEffectTransformPosition();
            
            if (NetworkServer.active)
            {
                // Players at 4 health or below are skipped; non-players always take the tick.
                if(Holder.Entity is not Player player || player.Health > 4f)
                    Holder.Entity.TakeDamage(new AttackEventBuilder(Caster, damage)
                        .SetPosition(position)
                        .SetDamageType(damageType)
                        .SetKnockBackTime(0f)
                        .SetDirection(Vector2.zero)
                        .SetIgnoreEffect(true)
                        .Build());
            }

            // Reset to zero, so overshoot past one second is dropped and ticks come at least a
            // second apart.
            _timer = 0f;
        }

        internal static async UniTaskVoid UpdateScaleBurnEffect(Transform target, Entity holder, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The scale is the holder's center height divided by 0.545; for players that
                // height is center minus foot, so a height of 1.09 gives scale 2.
                float effectHolderScale = holder.CenterOffset.y / 0.545f;
                if (holder is Player player)
                {
                    effectHolderScale = (player.CenterPos.y - player.PlayerFootTransform.position.y) / 0.545f;
                }

                if (target != null)
                {
                    target.localScale = Vector3.one * effectHolderScale;
                }

                // Yield throws once the token is cancelled, which ends the loop.
                await UniTask.Yield(cancellationToken);
            }
        }
    }
}
