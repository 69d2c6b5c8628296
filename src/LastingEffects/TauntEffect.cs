/*
 * Forces a taunted enemy to target the caster every frame until the effect is removed.
 */
using Cysharp.Threading.Tasks;
using Cysharp.Threading.Tasks.Linq;
using Data;
using CyvaVan.Data;
using System;
using System.Threading;

namespace LastingEffects
{
    public class TauntEffect : LastingEffect
    {
        public TauntEffect()
        {
        }

        public TauntEffect(Entity attacker, float duration)
        {
            SetParameters(Database.Search<Data.StatusEffect>("StatusEffect_Taunt_09"), attacker, duration);
        }

        public override void OnCmdApply()
        {
            base.OnCmdApply();
            // Only holders with an Enemy component are affected; others get just the base
            // behavior.
            if (Holder.Entity.TryGetComponent(out Enemy enemy))
                FixEnemyAttackTargetAsync(enemy, Caster, RemoveCancelToken).Forget();
        }

        private static async UniTask FixEnemyAttackTargetAsync(Enemy enemy, Entity caster, CancellationToken token)
        {
            // Resets the target on each Update frame, so the enemy stays locked on the caster. The
            // loop ends when the remove token cancels.
            await foreach (var _ in UniTaskAsyncEnumerable.EveryUpdate(PlayerLoopTiming.Update).WithCancellation(token))
            {
                enemy.SearchTarget.SetTarget(caster);
            }
        }
    }
}
