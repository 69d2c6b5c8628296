/*
 * Keeps a ring of pooled flame objects orbiting a player and burns enemies they touch. A client
 * RPC binds the player; every client spins this transform around the player's center in Update,
 * while only the server raycasts outward from each child flame in FixedUpdate and applies a burn
 * stack effect. Flames are added by RpcIncreaseFlame with an expiry time. LateUpdate prunes
 * expired ones, which fly back to the player before returning to the pool, and the survivors are
 * then spread evenly around the circle. Hit tracking resets on each full rotation.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using Mirror;
using UnityEngine;

namespace Traits
{
    public class RotatingAroundFlame : NetworkBehaviour
    {
        [SerializeField] private float radius = 5f;
        [SerializeField] private float rotationSpeed = 1f;
        [SerializeField] private GameObject flamePrefab;
        [SerializeField] private GameObject blueFlamePrefab;

        private float _currentRotation;
        public event Action<int> OnFlameCountChanged;
        /// <summary>
        /// Keyed by child index in FixedUpdate's iteration order; each set holds the entities that
        /// child has already burned during the current rotation.
        /// </summary>
        private readonly Dictionary<int, HashSet<Entity>> _hitEntities = new();
        private readonly List<RaycastHit2D> _result = new();
        private readonly List<MotionHandle> _motionHandles = new();
        /// <summary>
        /// Each flame's transform paired with the absolute Time.time at which it expires.
        /// </summary>
        private readonly List<(Transform flameTransform, float duration)> _flames = new();

        private Player _player;

        [ClientRpc]
        public void RpcInitialize(Player player)
        {
            _player = player;
            _player.OnClientDeadEvent += OnClientDeadEvent;
        }

        private void OnClientDeadEvent(AttackEvent attackEvent)
        {
            // On death every flame is removed at once and sent back to the player, whatever
            // duration it had left.
            _flames.RemoveAll(flame =>
            {
                DecreaseFlameAsync(flame.flameTransform).Forget();
                return true;
            });
        }

        private void Update()
        {
            if (_player == null) return;
            // Degrees turned this frame; with rotationSpeed 1 the ring makes one turn per second,
            // e.g. 6 degrees per frame at 60 fps.
            var deltaAngle = 360 * Time.deltaTime * rotationSpeed;
            _currentRotation += deltaAngle; //회전 상태를 업데이트
            if (_currentRotation >= 360)
            {
                _currentRotation -= 360; //완전히 한바퀴 돌면 다시 초기화
                // Clearing here lets each flame burn the same enemy again once per full turn.
                _hitEntities.Clear();
            }

            transform.Rotate(Vector3.forward, deltaAngle);
            transform.position = _player.CenterPos; //플레이어의 위치를 따라가도록 설정
        }

        private void FixedUpdate()
        {
            if (_player == null) return;
            // Hits and burn effects are decided on the server only.
            if (!NetworkServer.active) return;
            var i = 0;
            foreach (Transform child in transform)
            {
                var direction = (child.position - transform.position).normalized;
                var filter2D = ContactFilter2D.noFilter;
                // Ray of length 1 from the flame, pointing away from the ring center.
                var hitCount = Physics2D.Raycast(child.position, direction, filter2D, _result, 1f);
                for (var j = 0; j < hitCount; j++)
                {
                    var entity = EntityManager.Instance.GetEntityByCollider(_result[j].collider) as LivingEntity;
                    if (entity == null)
                        continue;

                    if (!_hitEntities.ContainsKey(i)) _hitEntities.Add(i, new HashSet<Entity>());
#pragma warning disable UNT0008
                    // Burns only entities whose type the player targets, that are enemies, alive,
                    // not the player, and not yet hit by this child this turn.
                    if (_player.AttackTargets.HasFlagNonAlloc(entity.EntityType) &&
                        entity != null &&
                        entity != _player &&
                        !_hitEntities[i].Contains(entity) &&
                        !entity.IsDead &&
                        EntityType.Enemy.HasFlagNonAlloc(entity.EntityType))
                    {
                        entity.LastingEffectHolder.Add(new LastingEffects.BurnStackEffect(_player, 3f));
                        _hitEntities[i].Add(entity);
                    }
#pragma warning restore UNT0008
                }

                i++;
            }
        }

        private void LateUpdate()
        {
            // Resets each flame's world rotation so it stays upright while the parent spins.
            foreach (var flame in _flames) flame.flameTransform.transform.eulerAngles = new Vector3(0, 0, 0);

            var prevCount = _flames.Count;
            _flames.RemoveAll(flame =>
            {
                if (flame.duration > Time.time) return false;
                DecreaseFlameAsync(flame.flameTransform).Forget();
                return true;
            });

            // Survivors are re-spaced only when at least one flame expired this frame.
            if (prevCount != _flames.Count) UpdateChildrenAsync().Forget();
        }

        private async UniTask DecreaseFlameAsync(Transform flameTransform)
        {
            // Detached so the parent's spin no longer carries it during the 0.15 s flight back; it
            // returns to the pool after the tween ends.
            flameTransform.transform.SetParent(null);
            await LMotion.Create((Vector2)flameTransform.localPosition, _player.CenterPos, 0.15f)
                .BindToLocalPositionXY(flameTransform)
                .ToUniTask();

            PoolManager.Release(flameTransform.gameObject);
            OnFlameCountChanged?.Invoke(_flames.Count);
        }

        private async UniTaskVoid UpdateChildrenAsync()
        {
            // Stops earlier re-spacing tweens so they do not fight the new target positions.
            CancelMove();
            for (var i = 0; i < _flames.Count; i++)
            {
                var flame = _flames[i].flameTransform;
                // Slot i of n sits at angle 2πi/n; with 4 flames the slots are at 0, 90, 180 and
                // 270 degrees, scaled by radius.
                var targetPos =
                    new Vector2(Mathf.Cos(i * 2 * Mathf.PI / _flames.Count),
                        Mathf.Sin(i * 2 * Mathf.PI / _flames.Count));
                var handle = LMotion.Create((Vector2)flame.localPosition, targetPos * radius, 0.15f)
                    .BindToLocalPositionXY(flame);
                _motionHandles.Add(handle);
            }

            await UniTask.Delay(500);
        }

        private void CancelMove()
        {
            foreach (var t in _motionHandles)
                if (t.IsActive())
                    t.Cancel();

            _motionHandles.Clear();
        }

        [ClientRpc]
        public void RpcIncreaseFlame(float duration)
        {
            // Spawned as a child at the ring center, then tweened out to its slot by
            // UpdateChildrenAsync.
            var flameObj = PoolManager.Get(_player.TraitHolder.IsBlueFlame ? blueFlamePrefab : flamePrefab, transform);
            flameObj.transform.localPosition = Vector3.zero;
            _flames.Add((flameObj.transform, Time.time + duration));
            flameObj.gameObject.SetActive(true);

            UpdateChildrenAsync().Forget();
            OnFlameCountChanged?.Invoke(_flames.Count);
        }

        private void OnDisable()
        {
            CancelMove();
            // Remaining flames go back to the pool, and the death handler is removed so later
            // deaths do not reach this disabled component.
            foreach (var (flame, _) in _flames)
            {
                PoolManager.Release(flame.gameObject);
            }

            _flames.Clear();
            if (_player != null)
            {
                _player.OnClientDeadEvent -= OnClientDeadEvent;
            }
        }
    }
}
