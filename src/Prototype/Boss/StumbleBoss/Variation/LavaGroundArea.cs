/*
 * Ground area where ShowLava grows a lava object, keeps it for lavaDuration seconds, then shrinks
 * and hides it. While the lava is active, FixedUpdate runs every damageInterval and finds each
 * unhidden player inside the area's bounds. On the server it damages them through a DamageScaler
 * keyed by netId. The scaler is then given the set of players present, and this presence tracking
 * runs on every peer.
 */
using System;
using System.Buffers;
using System.Linq;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Pool;
using R3;
using R3.Triggers;
using ZLinq;

namespace Prototype.Boss.StumbleBoss.Variation
{
    public class LavaGroundArea : GroundArea
    {
        [SerializeField] private float radius = 5f;
        [SerializeField] private float ratio = 1f;
        [SerializeField] private float damageInterval = 0.5f;
        [SerializeField] private float damagePerTick = 10f;
        [SerializeField] private float lavaDuration = 4f;
        [SerializeField] private int ticksPerDamageDouble = 5;
        [SerializeField] private GameObject lavaArea;

        private float _timer;
        private DamageScaler _damageScaler;

        private Vector3 _originalScale;
        private CancellationSource _cancellationSource;

        private void Awake()
        {
            // Kept so each show can grow the lava from zero back to its authored size.
            _originalScale = lavaArea.transform.localScale;
            _cancellationSource = new CancellationSource(this);
            lavaArea.gameObject.SetActive(false);
        }

        public void ShowLava()
        {
            // Cancels any pending hide and grow tween left from an earlier show before starting a
            // new one.
            _cancellationSource.Cancel();
            // A fresh scaler for each show, so escalation from an earlier show does not carry
            // over.
            _damageScaler = new DamageScaler(damagePerTick, ticksPerDamageDouble);
            lavaArea.gameObject.SetActive(true);
            lavaArea.transform.DOScale(_originalScale, 0.25f).From(Vector3.zero).SetEase(Ease.OutBack)
                .ToUniTask(TweenCancelBehaviour.Kill,
                    _cancellationSource.Token).Forget();
            HideLava().Forget();
        }

        private async UniTask HideLava()
        {
            await UniTask.Delay(TimeSpan.FromSeconds(lavaDuration), cancellationToken: _cancellationSource.Token);
            _cancellationSource.Cancel();
            // Resets the scaler's state when the lava starts going away.
            _damageScaler?.Reset();
            lavaArea.transform.DOScale(Vector3.zero, 0.25f).SetEase(Ease.InBack).OnComplete(() => lavaArea.gameObject.SetActive(false))
                .ToUniTask(TweenCancelBehaviour.Kill, _cancellationSource.Token).Forget();
        }

        private void FixedUpdate()
        {
            if (!lavaArea.activeInHierarchy) return;

            if (_damageScaler == null) return;

            _timer += Time.fixedDeltaTime;

            if (_timer < damageInterval) return;
            // Subtracting rather than zeroing keeps any overshoot, so ticks stay on a steady
            // rhythm instead of drifting.
            _timer -= damageInterval;

            var players = PlayerManager.Players.AsValueEnumerable().Select(x => x.Player);
            // Pooled set of the netIds found in the lava this tick, returned to the pool when the
            // scope ends.
            using var poolScope = HashSetPool<uint>.Get(out var presentNetIds);
            foreach (var player in players)
            {
                if (!Position.Bounds.Contains(player.transform.position) || player.IsHide) continue;

                presentNetIds.Add(player.netId);

                // Clients only record presence; damage is dealt only on the server.
                if (!isServer) continue;

                // Tick takes the player's netId, so escalation is tracked per player.
                var damage = _damageScaler.Tick(player.netId);

                player.TakeDamage(new AttackEventBuilder(Boss.CurrentEntity, damage)
                    .SetDamageType(DamageType.NormalFlame | DamageType.IgnoreArmor)
                    .Build());
            }

            // Runs on clients as well as the server, with the netIds present in the lava this
            // tick.
            _damageScaler.PurgeAbsent(presentNetIds);
        }

        public override bool Weaved() => true;

        private void OnDrawGizmos()
        {
            Gizmos.color = Color.red;

            var matrix = Gizmos.matrix;
            // Gizmo only: a sphere stretched by ratio along x. The damage check uses
            // Position.Bounds, not radius.
            Gizmos.matrix = Matrix4x4.TRS(transform.position, Quaternion.identity,
                new Vector3(ratio, 1f, 1f));
            Gizmos.DrawWireSphere(Vector3.zero, radius);
            Gizmos.matrix = matrix;
        }
    }
}
