/*
 * Runs a boss attack that fires ten iron balls outward in a ring, then drops them all with a hit
 * where each lands. The server runs the sequence from Skill and clients replay it from RpcSkill,
 * so both go through hover, the shot animation, the shot loop and the drop on matching timers.
 * Only the server spawns balls and deals damage; RpcSetPosition hands each flight to clients, and
 * RpcDropAllIrons sets the shared _rpcDropTriggered flag that clients wait on before dropping.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using CyvaVan.Util;
using LitMotion;
using LitMotion.Extensions;
using Mirror;
using UnityEngine;
using UnityEngine.Pool;

namespace Prototype.Boss.MagneticBoss.Skill
{
    public class BossSkillShotIron : BossSkill<MagneticBoss>
    {
        [SerializeField]
        private float chargingTime = 1f;
        [SerializeField] 
        private float shotDelay = 0.15f;
        [SerializeField]
        private float dropDelay = 0.8f;
        [SerializeField]
        private float ironBallSpeed = 15f;
        [SerializeField]
        private int targetPhaseField = 1;
        private readonly LazyResource<GameObject> _ironBallSpawnGroundEffectPrefab = new("IronBallSpawnGroundEffect");
        
        [Space]
        [SerializeField]
        private Vector2 centerOffset;
        [SerializeField]
        private Vector2 spaceScale;
        [SerializeField]
        private AnimationTrigger animationTrigger;
        [SerializeField]
        private AnimationCurve shotHeightCurve;

        /// <summary>
        /// Reset at the start of every shot sequence and set only on clients by RpcDropAllIrons; a
        /// client's drop waits on it.
        /// </summary>
        private bool _rpcDropTriggered;

        /// <summary>
        /// Selectable only while Boss.SkillIndex is 0; RpcSkill increments that counter each time
        /// it runs.
        /// </summary>
        public override bool IsAttackable => Boss.SkillIndex == 0;
        
        public override int SkillTargetPhase => Boss.IsAwakened ? 0 : targetPhaseField;
        
        private void Awake()
        {
        }
        
        protected override async UniTask Skill(CancellationToken cancellationToken)
        {
            await base.Skill(cancellationToken);
            
            await DoSkillAsync(cancellationToken);
            StopSkill();
        }

        /// <summary>
        /// Runs on every peer, but the host only counts the use because its sequence already runs
        /// in Skill; clients replay the sequence on the skill's own token, not the one passed in.
        /// </summary>
        protected override async UniTask RpcSkill(CancellationToken cancellationToken)
        {
            Boss.SkillIndex++;
            if (NetworkServer.active)
                return;
            await DoSkillAsync(SkillCancellationTokenSource.Token);
        }
        
        private async UniTask DoSkillAsync(CancellationToken cancellationToken)
        {
            Boss.BossAnimator.SetBool(AnimatorHash.isMove, true);
            Boss.BossWatch.SetWatchDir(Vector2.down);
            await Boss.ChangeHoverState(
                true, cancellationToken);
            Boss.BossAnimator.SetBool(AnimatorHash.isMove, false);
            
            await ExecuteAttack(10, cancellationToken);
        }
        
        private async UniTask ExecuteAttack(int bulletsToShoot, 
            CancellationToken cancellationToken)
        {
            await ShootProjectilesSequentiallyAsync(bulletsToShoot, 
                cancellationToken);
        }
        
        private async UniTask ShootProjectilesSequentiallyAsync(
            int count, CancellationToken cancellationToken)
        {
            // Cleared first so a flag left over from an earlier cast can't release this cast's
            // drop wait early.
            _rpcDropTriggered = false;
            
            Boss.BossAnimator.SetTrigger(AnimatorHash.ShotBalls);
            await animationTrigger.WaitTriggerAsync(0, cancellationToken);
            
            for (var i = 0; i < count; i++)
            {
                // With count 10 the angles step by 36° and the extra 18° gives 18°, 54°, … 342°
                // counterclockwise from up, so no ball flies straight up or down.
                var angle = i * (360f / count);
                var direction = Quaternion.Euler(0, 0, angle + 18f) 
                                * Vector2.up;
                if (NetworkServer.active)
                    ShootSingleIronAsync(direction, cancellationToken).Forget();
                await UniTask.WaitForSeconds(
                    shotDelay, cancellationToken: cancellationToken);
            }
            MonoSingleton<SoundManager>.Instance.PlaySound(
                new SoundData
                {
                    SoundEnum = SoundEnum.MagnetMan_BallShot,
                    Position = Vector2.zero,
                    Volume = 1f,
                    MinDistance = 0.2f,
                    MaxDistance = 30f
                });
            await UniTask.WaitForSeconds(
                dropDelay, cancellationToken: cancellationToken);
            
            // The server announces the drop, while a client waits for that RPC so its drop follows
            // the server's signal rather than only its own timer.
            if (NetworkServer.active)
                RpcDropAllIrons();
            else await UniTask.WaitUntil(this, static (state) =>
                state._rpcDropTriggered, cancellationToken: cancellationToken);
            
            await DropAllIronsAsync(cancellationToken);
        }
        
        private async UniTask ShootSingleIronAsync(
            Vector2 direction, CancellationToken cancellationToken)
        {
            var iron = Boss.CreateIron(Vector2.zero, Vector2.up * 5f);
            var startPosition = iron.transform.position;
            // Six units along the direction, then the whole y is scaled by 0.64: from (0,0) the
            // first ball at 18° ends near (-1.85, 3.65).
            var targetPosition = startPosition + (Vector3)(direction * 6f);
            targetPosition.y *= 0.64f;
            RpcSetPosition(iron, startPosition, targetPosition);
            // Lifts the sprite to a world height of 5, separate from the root position that the
            // flight tween moves.
            iron.Item.itemSpriteTransform.position = Vector3.up * 5f;
            await InternalShootSingleIronAsync(
                iron, startPosition, targetPosition, cancellationToken);
        }
        
        private async UniTask InternalShootSingleIronAsync(
            IronBallItem iron, Vector3 startPosition,
            Vector3 targetPosition, CancellationToken cancellationToken)
        {
            if (iron == null || iron.Item == null)
                return; // 미리 삭제되었을 수 있으므로 체크위함
            
            // Both tweens last 3 / ironBallSpeed seconds (0.2 s at the default 15); the sprite's
            // local x eases to 0 fire-and-forget while the awaited tween below moves the root
            // linearly.
            LMotion.Create(iron.Item.itemSpriteTransform.localPosition.x, 0f,
                    3f / ironBallSpeed)
                .WithEase(shotHeightCurve)
                .BindToLocalPositionX(iron.Item.itemSpriteTransform)
                .ToUniTask(cancellationToken)
                .Forget();
            await LMotion.Create(startPosition, targetPosition, 3f / ironBallSpeed)
                .WithEase(Ease.Linear)
                .BindToPosition(iron.transform)
                .ToUniTask(cancellationToken);
        }
        
        [ClientRpc]
        private void RpcSetPosition(IronBallItem iron,
            Vector3 startPosition, Vector3 targetPosition)
        {
            // The host already animates this ball from ShootSingleIronAsync, so only clients
            // replay the flight here.
            if (NetworkServer.active)
                return;
            if (iron == null)
                return;
            iron.Item.itemSpriteTransform.position = Vector3.up * 5f;
            InternalShootSingleIronAsync(iron, startPosition, targetPosition, 
                SkillCancellationTokenSource.Token).Forget();
        }
        
        [ClientRpc]
        private void RpcDropAllIrons()
        {
            // The impact sound plays on every receiver, host included, before the client-only flag
            // is set.
            MonoSingleton<SoundManager>.Instance.PlaySound(
                new SoundData
                {
                    SoundEnum = SoundEnum.MagnetMan_BallImpact,
                    Position = Vector2.zero,
                    Volume = 1f,
                    MinDistance = 0.2f,
                    MaxDistance = 30f
                });
            if (NetworkServer.active)
                return;
            _rpcDropTriggered = true;
        }
        
        private async UniTask DropAllIronsAsync(CancellationToken cancellationToken)
        {
            // The pooled list goes back when the method exits; one drop task per ball in
            // Boss.IronBalls, all awaited together.
            using var pooled = ListPool<UniTask>.Get(out var tasks);
            foreach (var iron in Boss.IronBalls)
                tasks.Add(DropIronAsync(iron, cancellationToken));
            await UniTask.WhenAll(tasks);
        }
        
        private async UniTask DropIronAsync(
            IronBallItem iron, CancellationToken cancellationToken)
        {
            if (iron == null || iron.Item == null)
                return;
            var ironTransform = iron.Item.itemSpriteTransform;
            // Falls at 20 units per second: a sprite 5 units above its offset takes 0.25 s.
            var duration = Vector2.Distance(ironTransform.localPosition, 
                iron.Item.itemSpriteTransformOffset) / 20f;
            
            await LMotion.Create(ironTransform.localPosition, 
                    iron.Item.itemSpriteTransformOffset,
                    duration)
                .WithEase(shotHeightCurve)
                .BindToLocalPosition(ironTransform)
                .ToUniTask(cancellationToken);
            
            var effect = NetworkSingleton<EffectManager>.Instance
                .CreateEffect(_ironBallSpawnGroundEffectPrefab.Value,
                    iron.Item.transform.position);
            effect.transform.localScale = Vector3.one * 0.5f;
            MonoSingleton<ShakeCamera>.Instance.GoShake(1.5f, 0.5f);
            
            // Only the server deals damage, centered on where the ball landed; the effect, shake
            // and reset run on every peer.
            if (NetworkServer.active)
                RpcAttackInRangePosition(0.5f, iron.Item.transform.position,
                    0.766f, true, DamageType.Melee);
            
            iron.Item.ResetItemPosition();
        }
    }
}
