/*
 * Passes part of each non-trait heal the owner receives on to other injured players. OnRpcApply
 * subscribes to the client heal event. When the server sees a qualifying heal, it calls a
 * ClientRpc. Each client filters injured players by whether they appear on its main camera's
 * screen and plays a flying effect toward each one. Only a peer where the server is active applies
 * the actual heal, tagged as a trait heal so that it never re-triggers this trait.
 */
using System.Linq;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using CyvaVan.Util;
using Mirror;
using UnityEngine;
using UnityEngine.Pool;
using ZLinq;

namespace Traits
{
    public class Community : Trait
    {
        private readonly LazyAddressable<GameObject> HealEffect = new("NoLightHealEffect");
        private static readonly LazyResource<ParticleSystem> CommunityEffect = new("Prefab/CommunityHealEffect");

        public float Range => Data.Params[0];

        protected override void OnRpcApply()
        {
            Player.OnClientHealTaken += OnClientHealTaken;
        }

        private void OnClientHealTaken(HealEvent healEvent)
        {
            // Heals that carry the Trait flag are ignored, so the heals this trait hands out
            // cannot start another round.
            if (healEvent.HealTypes.HasAnyFlag(HealEventTypes.Trait))
            {
                return;
            }
            
            this.TriggerActivateTrait(false);
            if (NetworkServer.active)
            {
                HealPlayersInSight(healEvent);
            }
        }

        [ClientRpc]
        private void HealPlayersInSight(HealEvent healEvent)
        {
            if (!this.Player)
            {
                return;
            }
            
            var camera = Camera.main;

            if (camera == null)
            {
                return;
            }
            
            var screenRect = new Rect(0, 0, Screen.width, Screen.height);

            // Candidates are every living player other than the owner whose health is below their
            // maximum health.
            var injuredPlayers = PlayerManager.Players.AsValueEnumerable()
                .Select(x => x.Player)
                .Where(x => x != Player)
                .Where(x => x.IsDead == false)
                .Where(x => x.Health < x.Stat.MaxHealth.Value);
            
            using var pooled = ListPool<Player>.Get(out var targets);
            foreach (var player in injuredPlayers)
            {
                targets.Add(player);
            }
            
            // The share is computed before the on-screen test, so it divides by every injured
            // candidate. For example, a heal of 30 with three injured players gives 10 to each
            // player who passes the test.
            healEvent.HealAmount /= targets.Count;

            foreach (var target in targets)
            {
                // A target counts as in sight when the point of its collider nearest the owner
                // lands inside this client's screen rectangle.
                var nearestPoint = target.Collider2D.ClosestPoint(Player.transform.position);
                var nearestPointInScreen = camera.WorldToScreenPoint(nearestPoint);

                if (screenRect.Contains(nearestPointInScreen))
                {
                    TakeHealAsync(target, healEvent).Forget();
                }
            }
        }

        private async UniTask TakeHealAsync(Player target, HealEvent healEvent)
        {
            // The pooled particle jumps from the owner to the target over half a second. The heal
            // lands after the jump, and the particle goes back to the pool one second later.
            var effect = PoolManager.Get(CommunityEffect.Value, Player.CenterPos, Quaternion.identity);

            effect.transform.DOJump(target.CenterPos, 1f, 1, 0.5f).SetEase(Ease.Linear);
            effect.Play();

            await UniTask.WaitForSeconds(0.5f);

            if (effect != null)
            {
                effect.Stop();
            }

            if (NetworkServer.active)
            {
                // The three true flags are passed straight through to HealEvent. The Trait type is
                // what the filter in OnClientHealTaken checks.
                target.TakeHeal(new HealEvent(Player, healEvent.HealAmount, HealEventTypes.Trait, true, true, true));
            }

            
            EffectManager.Instance.CreateEffect(
                HealEffect.Value,
                target.PlayerFootTransform.position,
                Quaternion.identity,
                followTarget: target.PlayerFootTransform.gameObject
            );

            await UniTask.WaitForSeconds(1f);

            if (effect != null)
            {
                PoolManager.Release(effect);
            }
        }

        protected override void OnRpcRemove()
        {
            Player.OnClientHealTaken -= OnClientHealTaken;
        }
    }
}
