/*
 * Serves as the base for laser boss skills. Each skill carries a position type and a spare time,
 * which LaserBoss records when the skill ends. A skill is attackable only while layer 0 is in an
 * Idle-tagged state and its position type differs from the previous skill's. RpcSkill links the
 * skill token, the boss lifetime token and this object's destroy token, then passes the result to
 * LaserRpcSkill for subclasses to use. Stopping a skill clears the attack flags, cancels the
 * linked token on non-server clients through an RPC, and sets the boss to Idle once the
 * Attack-tagged state is left.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using System.Linq;

namespace Prototype.Boss.LaserBoss
{
    public class LaserBossSkill : BossSkill<LaserBoss>
    {
        [field: SerializeField] public PositionType PositionType { get; private set; }
        [field: SerializeField] public float SkillSpareTime { get; private set; }

        public override bool IsAttackable => Boss.PreviousPositionType != PositionType && Boss.stateEventProxy.GetCurrentTagHash(0) == AnimatorHash.Idle;

        System.Random _random;
        CancellationTokenSource _linkedCts;

        public override void OnStartClient()
        {
            base.OnStartClient();
            // The generator is seeded with netId, so every client draws the same corner and side
            // sequence for this skill object as long as the draws happen in the same order. It is
            // created only on client start, so a server without a client has no generator.
            _random = new System.Random((int)netId);
        }

        Vector2 GetRandomCornerPosition()
        {
            Vector2[] positions = new Vector2[4];
            WorldBound.GetVertices(0, positions);
            // With no generator, the boss is sent to the origin after an error is logged.
            if (_random == null)
            {
                Debug.LogError("Random not initialized.");
                return Vector2.zero; 
            }
            int index = _random.Next(0, 4);
            return positions[index];
        }

        Vector2 GetRandomSidePosition()
        {
            Vector2[] positions = new Vector2[4];
            var edges = WorldBound.GetEdges(0).ToArray();
            // Each side target is the Center of the first item of an edge. Any of the four slots
            // not filled by an edge stays at zero.
            for (int i = 0; i < edges.Length; i++)
            {
                positions[i] = edges[i].Item1.Center;
            }
            if (_random == null)
            {
                Debug.LogError("Random not initialized.");
                return Vector2.zero; 
            }
            int index = _random.Next(0, 4);
            return positions[index];
        }

        protected async UniTask MoveToPositionType(CancellationToken cancellationToken)
        {
            Vector2 position = PositionType switch
            {
                PositionType.Center => Vector2.zero,
                PositionType.Corner => GetRandomCornerPosition(),
                PositionType.Side => GetRandomSidePosition(),
                _ => throw new System.ArgumentOutOfRangeException(nameof(PositionType), PositionType, null)
            };
            // The target is clamped to x from -6 to 6 and y from -5 to 4; for example, a corner at
            // (9, 7) becomes (6, 4).
            position.x = Mathf.Clamp(position.x, -6.0f, 6.0f);
            position.y = Mathf.Clamp(position.y, -5.0f, 4.0f);
            await MoveTo(position, cancellationToken, 1f);
        }

        /// <summary>
        /// Returns a speed factor that ramps up, holds and ramps down. With a total of 3 and an
        /// acceleration of 0.5, elapsed 0.25 gives 0.5, elapsed 1.5 gives 1, and elapsed 2.75 gives
        /// (3 - 2.75) / 0.5 = 0.5. The ramp-up branch is checked first, so it wins when the two
        /// ramps overlap.
        /// </summary>
        protected float CalculateAcceleratedSpeed(float elapsed, float totalDuration, float accelerationDuration = 0.5f)
        {
            if (elapsed < accelerationDuration)
            {
                return elapsed / accelerationDuration;
            }

            if (elapsed > totalDuration - accelerationDuration)
            {
                return (totalDuration - elapsed) / accelerationDuration;
            }
            return 1.0f;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            _linkedCts?.Cancel();
            _linkedCts?.Dispose();
            _linkedCts = null;
        }

        public override void StopSkill()
        {
            base.StopSkill();
            // The Unity null check skips the RPC when this object is already destroyed, but
            // StopSkillAsync still runs.
            if (this)
            {
                RpcCancelLinkedCts();
            }
            StopSkillAsync().Forget();
        }

        [ClientRpc]
        private void RpcCancelLinkedCts()
        {
            // On a server or host the RPC returns at once, so only clients that are not the server
            // cancel their linked source here.
            if (NetworkServer.active)
            {
                return;
            }
            _linkedCts?.Cancel();
        }

        protected sealed override UniTask RpcSkill(CancellationToken cancellationToken)
        {
            // Any run still in progress is cancelled and its source disposed before the new source
            // replaces it.
            _linkedCts?.Cancel();
            _linkedCts?.Dispose();
            _linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, BossBase.LifetimeCancellationToken, destroyCancellationToken);
            return LaserRpcSkill(_linkedCts.Token);
        }

        /// <summary>
        /// Does nothing by default; subclasses put the laser behaviour here and receive the linked
        /// token.
        /// </summary>
        protected virtual UniTask LaserRpcSkill(CancellationToken cancellationToken)
        {
            return UniTask.CompletedTask;
        }

        private async UniTask StopSkillAsync()
        {
            CancellationToken cancellationToken = destroyCancellationToken;
            Boss.animator.SetBool(AnimatorHash.IsAttacking, false);
            Boss.animator.SetBool(AnimatorHash.IsUnitAttacking, false);
            Boss.animator.SetBool(AnimatorHash.IsUltimateAttacking, false);
            // If layer 0 is not in an Attack-tagged state, the boss goes to Idle at once.
            // Otherwise it waits for that state to exit.
            if (Boss.stateEventProxy.GetCurrentTagHash(0) != AnimatorHash.Attack)
            {
                Boss.BossStatus = BossStatus.Idle;
                return;
            }
            try
            {
                await Boss.stateEventProxy.WaitForStateExitByTagAsync
                (AnimatorHash.Attack, 0, true, cancellationToken);
            }
            catch (System.OperationCanceledException) { }
            // A destroy cancellation during the wait is swallowed, so the status is still set to
            // Idle.
            Boss.BossStatus = BossStatus.Idle;
        }
    }
}
