/*
 * Once per boss fight, an angel strike briefly removes the boss's invincibility, and completing it
 * spends the stigma's single charge. On each client, apply links a cancellation source to the
 * object's lifetime and registers ExorcismTask on the current boss ring and on any ring created
 * later. Removal cancels that source and unsubscribes. The task shows the angel UI everywhere, but
 * only the server spawns the meteor, toggles invincibility and decrements the state.
 */
using Cysharp.Threading.Tasks;
using CyvaVan.Util;
using Mirror;
using System;
using System.Threading;
using UnityEngine;

namespace Stigma.Implementation
{
    public class Exorcism : Stigma<int>
    {
        protected override string UpgradeId => "Stigma_Exorcism";
        protected override int InitialState => 1;
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Each access constructs a new LazyResource wrapper.
        /// </summary>
        private static LazyResource<GameObject> SpawnObjectPrefab => new LazyResource<GameObject>("Network/AngelMeteor");

        protected override void OnRpcApply()
        {
            _cancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

            MonoSingleton<BossRingContaner>.Instance.OnBossRingCreated += OnBossRingCreated;

            if (MonoSingleton<BossRingContaner>.Instance.CurrentBossRing != null)
            {
                MonoSingleton<BossRingContaner>.Instance.CurrentBossRing.AddBossAdditionalTask(
                    () => ExorcismTask(_cancellationTokenSource));
            }
        }

        protected override bool ConditionObjective(int state)
        {
            return state <= 0;
        }

        private async UniTask ExorcismTask(CancellationTokenSource cancellationTokenSource)
        {
            try
            {
                MonoSingleton<AngelEffectUI>.Instance.CallAngelUI();

                // Clients stop after showing the UI.
                if (!NetworkServer.active)
                    return;

                await UniTask.Delay(1600, cancellationToken: cancellationTokenSource.Token);
                // Finds the boss closest to this stigma's own position.
                var boss = Helpers.EntitySearcher.FindClosestEntity(transform.position, EntityType.Boss) as LivingEntity;
                if (boss == null)
                {
                    Debug.LogWarning("[Exorcism] Boss not found!");
                    return;
                }

                NetworkPoolManager.Get(SpawnObjectPrefab.Value, boss.transform.position, Quaternion.identity);

                // The previous invincibility flag is restored after the 2-second window, so a boss
                // that was not invincible stays vulnerable.
                var wasInvincible = boss.IsInvincible;
                boss.IsInvincible = false;
                await UniTask.Delay(2000, cancellationToken: cancellationTokenSource.Token);
                
                boss.IsInvincible = wasInvincible;
                await UniTask.Delay(200, cancellationToken: cancellationTokenSource.Token);

                // From the initial 1, this drops the state to 0 and meets the objective.
                ConditionState--;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        protected override void OnCmdRemove()
        {
            CleanUp();
        }

        protected override void OnRpcRemove()
        {
            CleanUp();
        }

        private void CleanUp()
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = null;
            // IsExist guards the unsubscribe when the container no longer exists.
            if (MonoSingleton<BossRingContaner>.IsExist)
                MonoSingleton<BossRingContaner>.Instance.OnBossRingCreated -= OnBossRingCreated;
        }

        void OnBossRingCreated(BossRing ring)
        {
            ring.AddBossAdditionalTask(() => ExorcismTask( _cancellationTokenSource));
        }
    }
}
