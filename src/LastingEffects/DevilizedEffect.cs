/*
 * Turns the holder into a stronger, executing form. On the server, OnCmdApply enlarges it,
 * multiplies attack and move speed, and adds an attack pre-processor. OnAttackPreProcess executes
 * low-health enemy monsters and marks lethal hits on monsters as executions, showing an effect on
 * all clients through RpcCreateEffect. On clients, player holders get a skin tint tween and a
 * Devil visual state. Each remove hook undoes its own side, using this effect as the source key.
 */
using Data;
using Data.Scriptable;
using DG.Tweening;
using CyvaVan.Data;
using Mirror;
using UnityEngine;

namespace LastingEffects
{
    public class DevilizedEffect : LastingEffect
    {
        private PlayerSkinColorController.TweenReference _skinColorTweenRef;

        private Color32 _color = new Color(0.72f, 0f, 0.14f);

        public DevilizedEffect() { }

        public DevilizedEffect(Entity attacker, float duration)
        {
            SetParameters(Database.Search<Data.StatusEffect>("StatusEffect_Devilized_32"), attacker, duration);
        }

        public override void OnRpcApply()
        {
            base.OnRpcApply();
            
            // Any earlier tween is killed first so a reapply does not run two at once.
            _skinColorTweenRef?.Kill();
            _skinColorTweenRef = null;
            if (Holder.Entity is Player player)
            {
                EffectObject.SetTarget(Holder.Entity.Center, false);
                _skinColorTweenRef = player.PlayerObjectController.PlayerSkinColorController.CreateSkinColorTween(Color.black, _color);
                player.PlayerObjectController.VisualController.AddVisualState(VisualState.Devil, this);
            }
            else
            {
                EffectObject.SetTarget(Holder.Entity.Center, false);
            }
        }

        public override void OnRpcRemove()
        {
            base.OnRpcRemove();

            if (Holder.Entity is Player player)
            {
                _skinColorTweenRef?.Kill();
                _skinColorTweenRef = null;
                player.PlayerObjectController.VisualController.RemoveBySource(this);
            }
        }

        /// <summary>
        /// Called from the server-side pre-processor; Mirror runs it on the clients.
        /// </summary>
        [ClientRpc]
        private void RpcCreateEffect(Vector3 position, float scale)
        {
            var effect = NetworkSingleton<EffectManager>.Instance.CreateEffect(PreloadedAssets.ExecuteEffect, position).transform;
            effect.localScale = Vector3.one * scale;
        }

        public override void OnCmdApply()
        {
            Holder.Entity.AttackPreProcessor.AddPreProcessor(OnAttackPreProcess, true);
            // Tagged with this effect so UndoScaleSource in OnCmdRemove restores it.
            Holder.Entity.ScaleController.ChangeScale(Vector3.one * 1.2f, this, 2);
            Holder.Entity.Stat.AttackSpeed.AddStatModifier(new StatModifierMultiplicative(this, 2f, StatOrderType.Percentage));
            Holder.Entity.Stat.MoveSpeed.AddStatModifier(new StatModifierMultiplicative(this, 1.2f, StatOrderType.Percentage));
            
        }

        private void OnAttackPreProcess(AttackEvent attackEvent)
        {
            if (attackEvent.target is not LivingEntity livingEntity) return;
            // Only monster targets are affected.
            if (!attackEvent.target.EntityType.HasAnyFlag(EntityType.Monster)) return;

            // For example, max health 200 and health 49 (under 50) on another team: damage becomes
            // 9999999, the text is hidden and Execution is flagged.
            if (livingEntity.Health < livingEntity.Stat.MaxHealth.Value * 0.25f && livingEntity.Team != attackEvent.attacker.Team)
            {
                attackEvent.damage = 9999999f;
                attackEvent.ignoreText = true;
                attackEvent.damageType |= DamageType.Execution;
                // The scale passed is the target's transform y minus its center y.
                RpcCreateEffect(livingEntity.CenterPos, livingEntity.transform.position.y - livingEntity.CenterPos.y);
            }
            else if (livingEntity.Health - attackEvent.damage <= 0)
            {
                // A hit that would kill anyway keeps its damage and is only flagged Execution,
                // regardless of team.
                attackEvent.damageType |= DamageType.Execution;
                RpcCreateEffect(livingEntity.CenterPos, livingEntity.transform.position.y - livingEntity.CenterPos.y);
            }
        }

        public override void OnCmdRemove()
        {
            base.OnCmdRemove();
            Holder.Entity.AttackPreProcessor.RemovePreProcessor(OnAttackPreProcess);
            Holder.Entity.Stat.RemoveStatModifiersFromSource(this);
            Holder.Entity.ScaleController.UndoScaleSource(this);
        }

        protected override void DeleteParticle(ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            // Clears live particles immediately on removal.
            base.DeleteParticle(ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }
}
