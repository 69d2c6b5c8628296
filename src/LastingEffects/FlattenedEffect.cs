/*
 * Squashes an entity for a set time. On the server it sets the entity's freeze flag on apply and
 * clears it on removal. On each client it instantly snaps a scale tween to a wide, flat shape,
 * then springs it back to normal size with an elastic ease.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using CyvaVan.Data;
using UnityEngine;

namespace LastingEffects
{
    public class FlattenedEffect : LastingEffect
    {
        private ScaleTweenVirtualTransform _scaleTweenVirtualTransform;

        private const float SpringWaitRatio = 0.5f;
        private const float SpringBackTime = 0.8f;

        public FlattenedEffect()
        {
        }

        public FlattenedEffect(Entity attacker, float duration)
        {
            SetParameters(Database.Search<Data.StatusEffect>("StatusEffect_Flattened_24"), attacker, duration, null, 0, DamageType.None);
        }

        public override void OnCmdApply()
        {
            base.OnCmdApply();
            Holder.Entity.IsFreeze = true;
        }

        public override void OnRpcApply()
        {
            base.OnRpcApply();
            _scaleTweenVirtualTransform = Holder.Entity.ScaleController.GetScaleTweenVirtualTransform(this);

            // The target is (1.2, 0.2, 0.02) × 2 = (2.4, 0.4, 0.04), reached in zero seconds.
            // Auto-kill is off so SpringBack can reuse this same tweener later.
            _scaleTweenVirtualTransform.DOScale(new Vector3(1.2f, 0.2f, 0.02f) * 2, 0).SetEase(Ease.Linear).SetAutoKill(false);
            SpringBack().Forget();
        }

        private async UniTask SpringBack()
        {
            // Waits half the duration, but never less than 0.08 s. For example, a 1 s duration
            // waits 0.5 s, while a 0.1 s duration would give 0.05 s, so the 0.08 s floor is used
            // instead.
            await UniTask.WaitForSeconds(Mathf.Max(Duration * SpringWaitRatio, 0.08f));
            // Retargets the tweener that OnRpcApply created so it ends at unit scale over
            // SpringBackTime. Its start snaps to the current squashed scale before it restarts, so
            // this only works after OnRpcApply has run.
            _scaleTweenVirtualTransform.Tweener.ChangeEndValue(Vector3.one, SpringBackTime, true).SetEase(Ease.InOutElastic)
                .SetAutoKill(false).Restart();
        }

        //이펙트가 끝나는 지점에서 다시 원상 복구
        public override void OnCmdRemove()
        {
            base.OnCmdRemove();
            Holder.Entity.IsFreeze = false;
        }

        protected override void DeleteParticle(ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            // Ignores the requested stop behavior: it always clears existing particles as well as
            // stopping emission.
            base.DeleteParticle(ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }

}
