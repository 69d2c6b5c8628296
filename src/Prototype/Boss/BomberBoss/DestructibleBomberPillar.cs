/*
 * A pillar variant whose break also spawns an effect and plays a positioned sound. After breaking,
 * it reacts once to the boss going groggy by switching to a groggy pose, and once to the groggy
 * state ending by hiding. The subscriptions made on break are disposed in OnHideEnd before the
 * pillar goes back to the pool.
 */
using R3;
using UnityEngine;

namespace Prototype.Boss.BomberBoss
{
    public class DestructibleBomberPillar : BomberPillar
    {
        private System.IDisposable _groggySubscription;
        private System.IDisposable _groggyEndSubscription;

        public override void Break()
        {
            Map.SpawnDestructiblePillarEffect(transform.position);
            
            // Take(1) makes each handler run at most once per break; the disposables are kept so
            // OnHideEnd can drop a subscription that never fired.
            _groggySubscription = Map.OnBossGroggy.AsObservable().Take(1).Subscribe(_ => OnBossGroggy());
            _groggyEndSubscription = Map.OnBossGroggyEnd.AsObservable().Take(1).Subscribe(_ => OnBossGroggyEnd());
            
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                SoundEnum = SoundEnum.Bomber_PillarBreak,
                AudioType = AudioType.SFX,
                Volume = 1f,
                MinDistance = 2f,
                MaxDistance = 30f,
                Loop = false,
                Position = Map.GetWorldPosition(CurrentMapPosition)
            });
            
            base.Break();
        }

        private void OnBossGroggy()
        {
            animator.SetBool(AnimatorHash.IsGroggy, true);
        }

        private void OnBossGroggyEnd()
        {
            animator.SetTrigger(AnimatorHash.Hide);
        }

        public override void OnHideEnd()
        {
            // Both subscriptions are disposed before the base release, so a pooled instance
            // carries no subscription into its next use.
            _groggySubscription?.Dispose();
            _groggySubscription = null;
            _groggyEndSubscription?.Dispose();
            _groggyEndSubscription = null;
            base.OnHideEnd();
        }
    }
}
