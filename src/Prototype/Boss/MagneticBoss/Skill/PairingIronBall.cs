/*
 * Pairs up the boss's iron balls and drives each pair into one point, aimed at where a player is
 * predicted to be. Balls that strike the same point damage, stun and squash the players caught
 * there. The server draws a seed in Skill and sends it through RpcInitializeSkill, so that
 * RpcSkill builds the same System.Random wherever it runs and picks the same pairs, targets and
 * silver-ball pair. RpcSkill starts one ProcessPairCollision per pair, 0.4 seconds apart, and
 * waits for all of them. Visuals run on every peer, but damage, stun and silver-ball spawning
 * happen only where NetworkServer.active.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Data.Items;
using CyvaVan.Data;
using LitMotion;
using LitMotion.Extensions;
using Mirror;
using R3;
using UnityEngine;
using Random = UnityEngine.Random;
using System.Linq;

namespace Prototype.Boss.MagneticBoss.Skill
{
    public class PairingIronBall : BossSkillControlIron
    {
        [SerializeField] private AnimationCurve pairingCurve = AnimationCurve.Linear(0, 0, 1, 1);
        [SerializeField] private float pairingSpeed = 15f;
        [SerializeField] private float stunDuration = 5.5f;
        [SerializeField] private GameObject breakEffectPrefab;
        [SerializeField] private float collisionDamageMultiplier = 2f;

        [SerializeField] int targetPhaseField = 1;
        public override int SkillTargetPhase => targetPhaseField;

        private int _seed;
        
        protected override async UniTask Skill(CancellationToken cancellationToken)
        {
            // This seed drives every random choice in RpcSkill. The host keeps this value, because
            // RpcInitializeSkill returns early on the server.
            _seed = Random.Range(int.MinValue, int.MaxValue);
            RpcInitializeSkill(_seed);
            await base.Skill(cancellationToken);
        }
        [ClientRpc]
        void RpcInitializeSkill(int seed)
        {
            // The host already set _seed in Skill, so only pure clients take the sent value.
            if(NetworkServer.active)
                return;
            _seed = seed;
        }

        protected override async UniTask RpcSkill(CancellationToken cancellationToken)
        {
            Boss.SetAttackState(true);
            try
            {
                Boss.SkillIndex++;
                // Work on a copy so that removing paired balls leaves Boss.IronBalls untouched.
                var irons = new HashSet<IronBallItem>(Boss.IronBalls);
                // Fewer than two balls cannot form a pair, so the boss state is reset and the
                // server ends the skill at once.
                if (irons.Count < 2)
                {
                    Boss.SkillIndex = 0;
                    Boss.SetAttackState(false);
                    if (NetworkServer.active)
                        StopSkill();
                    return;
                }

                // The same seed yields the same sequence of Next calls on each peer, as long as
                // the calls happen in the same order.
                System.Random random = new System.Random(_seed);
                var players = new HashSet<PlayerObjectController>(PlayerManager.Players);
                var tasks = new List<UniTask<Vector3>>();

                int pairCount = 0;

                int totalPairCount = irons.Count / 2;
                // Picks which pair (1-based) drops the silver ball. With 8 balls, totalPairCount is 4
                // and the pick is 3 or 4; with 4 balls it is always 2. The upper bound is
                // exclusive, hence totalPairCount + 1.
                int silverBallSpawnIndex = random.Next(System.Math.Min(3, totalPairCount), System.Math.Min(6, totalPairCount + 1));

                // An odd count leaves one ball unpaired; for example, 5 balls give two pairs and
                // one ball stays put.
                while (irons.Count >= 2)
                {
                    pairCount++;
                    // A player is removed once targeted until only one is left, who is then
                    // reused. For example, with 2 players and 4 pairs, the first pair takes one
                    // player and the other three take the remaining player.
                    var targetPlayer = players.ElementAt(random.Next(players.Count));
                    if (players.Count > 1)
                        players.Remove(targetPlayer);

                    var rIndex = random.Next(irons.Count);
                    var firstBall = irons.ElementAt(rIndex);
                    irons.Remove(firstBall);

                    // The partner is the ball farthest from the first ball, so each pair crosses
                    // the widest gap available.
                    var secondBall = irons.MaxBy(iron => Vector2.Distance(iron.transform.position, firstBall.transform.position));
                    irons.Remove(secondBall);

                    var spawnSilverBall = pairCount == silverBallSpawnIndex;
                    tasks.Add(ProcessPairCollision(firstBall, secondBall, targetPlayer, spawnSilverBall, cancellationToken));

                    // Staggers the pairs instead of launching them all in the same frame.
                    await UniTask.WaitForSeconds(0.4f, cancellationToken: cancellationToken);
                }

                await UniTask.WhenAll(tasks);

                Boss.SkillIndex = 0;
                Boss.SetAttackState(false);
                // This call is not tied to the skill's token.
                await Boss.ChangeHoverState(false, CancellationToken.None);
                await UniTask.WaitForSeconds(5.5f, cancellationToken: cancellationToken);
            }
            finally
            {
                // Runs even on cancellation or an exception, so the trigger set by a silver-ball
                // spawn does not linger.
                Boss.BossAnimator.ResetTrigger(AnimatorHash.CallIronBalls);
            }

            if(NetworkServer.active)
                StopSkill();
        }

        public override void StopSkill()
        {
            base.StopSkill();
            Boss.BossAnimator.ResetTrigger(AnimatorHash.CallIronBalls);
        }

        public override bool Weaved()
        {
            return true;
        }

        private async UniTask<Vector3> ProcessPairCollision(IronBallItem firstBall, IronBallItem secondBall, PlayerObjectController targetPlayer, bool spawnSilverBall, CancellationToken cancellationToken)
        {
            // Color changes are fire-and-forget; only the second ball's danger animation is
            // awaited before the dash, although both animations start together.
            firstBall.ChangeColorAsync(Color.red, cancellationToken, 1f).Forget();
            secondBall.ChangeColorAsync(Color.blue, cancellationToken, 1f).Forget();

            firstBall.SetAnimatorDangerousState(cancellationToken).Forget();
            await secondBall.SetAnimatorDangerousState(cancellationToken);

            // The prediction uses the dash duration 1/pairingSpeed; with 15 that is about 0.067
            // seconds ahead.
            var finalMidPoint = (Vector3)targetPlayer.Player.GetFuturePosition(1f / pairingSpeed);
            
            firstBall.IsMoving = true;
            secondBall.IsMoving = true;

            // Both tweens share start time and duration, so awaiting the second one also covers
            // the first.
            LMotion.Create(firstBall.transform.position, finalMidPoint, 1f / pairingSpeed).WithEase(pairingCurve).BindToPosition(firstBall.transform);
            await LMotion.Create(secondBall.transform.position, finalMidPoint, 1f / pairingSpeed).WithEase(pairingCurve).BindToPosition(secondBall.transform);

            NetworkSingleton<EffectManager>.Instance.CreateEffect(breakEffectPrefab, firstBall.Item.itemSpriteTransform.position);
            MonoSingleton<ShakeCamera>.Instance.GoShake(1.5f, 0.5f);

            if (NetworkServer.active)
            {
                // Only living players within 1.2 units of the impact point are hit.
                var affectedPlayers = PlayerManager.Players.Where(p => Vector2.Distance(p.transform.position, finalMidPoint) < 1.2f && p.Player.IsDead == false);
                foreach (var p in affectedPlayers)
                {
                    var player = p.GetComponent<Player>();
                    // The direction points from the impact to the player, so knockback pushes
                    // outward.
                    var direction = (player.CenterPos - (Vector2)finalMidPoint).normalized;
                    ApplyPlayerEffect(player, direction);
                }

                if (spawnSilverBall)
                {
                    SpawnSilverBall(finalMidPoint, cancellationToken).Forget();
                    Boss.BossAnimator.SetTrigger(AnimatorHash.CallIronBalls);
                }
            }

            // Both balls break on every peer once they meet.
            firstBall.BreakHandle.OnBreak(new AttackEvent());
            secondBall.BreakHandle.OnBreak(new AttackEvent());

            return finalMidPoint;
        }

        private async UniTaskVoid SpawnSilverBall(Vector2 position, CancellationToken cancellationToken)
        {
            // Spawn Silver Ball
            var item = Database.Search<Data.Items.Item>("Item_SilverBall")
                .Spawn(position, Quaternion.identity, spawnType: ItemSpawnType.Drop);
            // A failed spawn is logged, and the skill carries on without a silver ball.
            if (item == null)
            {
                Debug.LogError("PairingIronBall SpawnSilverBall : Silver Ball Item Spawn Failed");
                return;
            }

            // The ball is thrown 3 units from the impact in a random direction; this uses
            // UnityEngine.Random, not the shared seed.
            var direction = Random.insideUnitCircle.normalized;
            item.ThrowToPoint(position + direction * 3f, 0.3f, 8f, stunRange: 2f);
            var explosionHandle = item.GetComponent<SilverBallExplosionHandle>();
            explosionHandle.Initialize(item, Boss.CurrentEntity);
            
            RpcPlaySound(item.ItemSprite.transform.position);
            
            // The bomb ignites only when the boss animation fires trigger 2.
            await Boss.animationTrigger.WaitTriggerAsync(2, cancellationToken);
            explosionHandle.IgniteBomb();
        }

        [ClientRpc]
        void RpcPlaySound(Vector2 position)
        {
            SoundManager.Instance.PlaySound(new()
            {
                SoundEnum = SoundEnum.Moldy_MaceActivePop,
                Position = position,
                Volume = 1f,
                MinDistance = 0.2f,
                MaxDistance = 30f
            });
        }

        /// <summary>
        /// Damage is skipped for invincible or hidden players, and stun is skipped while rolling,
        /// but the squash RPC is sent in every case.
        /// </summary>
        private void ApplyPlayerEffect(Player player, Vector2 direction)
        {
            if (player == null) return;
            
            if(NetworkServer.active)
            {
                if (!player.IsInvincible && !player.IsHide)
                {
                    // The base event is built once only to read its damage. That damage is then
                    // scaled by collisionDamageMultiplier (2 by default) and given knockback.
                    var builder = Boss.GetAttackEvent(default, 1f);
                    var attack = builder.Build();
                    var collisionEvent = builder.SetDamage(attack.damage * collisionDamageMultiplier)
                        .SetDirection(direction).SetKnockBackTime(0.3f)
                        .SetStrength(2.5f).Build();
                    player.TakeDamage(collisionEvent);
                }

                if (!player.PlayerRoll.IsRolling)
                    player.LastingEffectHolder.Add(new LastingEffects.StunEffect(player, stunDuration) { });

                RpcApplySquashEffect(player);
            }
        }

        [ClientRpc]
        void RpcApplySquashEffect(Player player)
        {
            if (player == null) return;
            // Mirrors the stun rule, so rolling players are neither stunned nor squashed.
            if(!player.PlayerRoll.IsRolling)
                ClearScaleAsync(player.ScaleController.ApplyScaleAsync(new Vector2(0.5f, 1f), isFlip:true)).Forget();
        }

        private async UniTask ClearScaleAsync(ScaleController.ScaleTweenHandle scaleHandle)
        {
            // Keeps the squash for as long as the stun lasts, then disposes the handle to restore
            // the scale.
            await UniTask.WaitForSeconds(stunDuration, cancellationToken:destroyCancellationToken);
            scaleHandle.Dispose();
        }
    }
}
