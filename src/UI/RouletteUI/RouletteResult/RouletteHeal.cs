/*
 * Each living player gets a pooled particle that jumps from the roulette to the player over half a
 * second. On the server the player is then healed by their maximum health. Every instance running
 * RpcApply also shows a heal effect that follows the player's feet.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using ZLinq;
using CyvaVan.Util;
using UnityEngine;

namespace UI.RouletteUI.RouletteResult
{
    public class RouletteHeal : RouletteResult
    {
        private static readonly LazyResource<ParticleSystem> CommunityEffect = new("Prefab/CommunityHealEffect");
        private readonly LazyAddressable<GameObject> HealEffect = new("NoLightHealEffect");

        protected override void RpcApply()
        {
            var aliveTargets = PlayerManager.Players.Select(x => x.Player).Where(x => x != null && !x.IsDead);
            foreach (var target in aliveTargets)
            {
                TakeHealAsync(target).Forget();
            }
        }

        private async UniTask TakeHealAsync(Player target)
        {
            var effect = PoolManager.Get(CommunityEffect.Value, transform.position, Quaternion.identity);
            effect.transform.DOJump(target.CenterPos, 1f, 1, 0.5f).SetEase(Ease.Linear);
            effect.Play();

            // The effect is checked with Unity's destroyed-object null after each await, because
            // the object could be gone by then.
            await UniTask.WaitForSeconds(0.5f);

            if (effect != null)
                effect.Stop();

            // Healing only where the server is active keeps clients from applying it again, while
            // the visual effect below still plays everywhere.
            if (NetworkServer.active)
            {
                target.TakeHeal(new HealEvent(target, target.Stat.MaxHealth.Value, HealEventTypes.LevelUp, true, true, true));
            }
            NetworkSingleton<EffectManager>.Instance.CreateEffect(HealEffect.Value, target.PlayerFootTransform.position, Quaternion.identity, followTarget: target.PlayerFootTransform.gameObject);

            // The extra second lets the stopped particles fade out before the instance goes back
            // to the pool.
            await UniTask.WaitForSeconds(1f);

            if (effect != null)
                PoolManager.Release(effect);
        }
    }
}
