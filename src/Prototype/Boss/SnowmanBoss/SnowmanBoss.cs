/*
 * Drives the snowman boss's animator layers and triggers, and links the boss to the frost map and
 * to a thaw sequence on death. Awake hands the boss entity to the FrostMap, which stops new
 * freezing once that entity dies, and subscribes to its death event. Clients watch skill starts
 * and clear leftover attack triggers when each skill ends. On death the server plays the ring's
 * snow effect, grows a pooled eraser, and then strips freeze and freezing effects from every
 * player.
 */
using System.Linq;
using Cysharp.Threading.Tasks;
using LastingEffects;
using LitMotion;
using LitMotion.Extensions;
using Mirror;
using UnityEngine;

namespace Prototype.Boss.SnowmanBoss
{
    /// <summary>
    /// 설인 보스 구현체입니다.
    /// </summary>
    public class SnowmanBoss : BossBase
    {
		private static readonly int OnHitHash = Animator.StringToHash("OnHit");

		private static readonly int OnJumpHash = Animator.StringToHash("OnJump");

		private static readonly int DeadEndHash = Animator.StringToHash("DeadEnd");

		[SerializeField]
		private GameObject eraserPrefab;

		[SerializeField]
		public _02.Scripts.UI.StateEventProxy stateEventProxy;

		[SerializeField]
		public AnimationTrigger animationTrigger;

		public void StartDeadAnimation()
		{
			base.BossAnimator.SetTrigger(OnHitHash);
			base.BossAnimator.SetLayerWeight(1, 1f);
			base.BossAnimator.SetLayerWeight(2, 1f);
		}

		public override void OnSpawned()
		{
			base.OnSpawned();
			// Zeroes the overlay layers that the hit and death animations turn on, so the boss
			// starts without them.
			base.BossAnimator.SetLayerWeight(1, 0f);
			base.BossAnimator.SetLayerWeight(2, 0f);
			base.BossAnimator.SetLayerWeight(3, 0f);
		}

		public void OnHitAnimation()
		{
			// Runs the hit overlay without blocking. HitAsync waits in unscaled time (the true
			// argument), so the slowdown does not lengthen the half second.
			DeadSlowEffecter.Instance.GoSlow(.6f, .1f, 0, .1f);
			HitAsync().Forget();
		}

		private async UniTask HitAsync()
		{
			base.BossAnimator.SetLayerWeight(3, 1f);
			base.BossAnimator.SetTrigger(OnHitHash);
			await UniTask.WaitForSeconds(0.5f, true);
			base.BossAnimator.SetLayerWeight(3, 0f);
		}

		public void JumpAnimation()
		{
			base.BossAnimator.SetTrigger(OnJumpHash);
		}

		public void OnDeadEndAnimation()
		{
			base.BossAnimator.SetTrigger(DeadEndHash);
		}

		protected override void Awake()
		{
			base.Awake();
			// Needs a FrostMap in the scene; otherwise this throws a NullReferenceException.
			FindAnyObjectByType<FrostMap>().SetBoss(CurrentEntity);
			CurrentEntity.OnClientDeadEvent += OnClientDeadEvent;
		}

		private void OnUseSkill(BossSkillHolder skill)
		{
			// OnStopSkill unsubscribes itself, so each skill gets exactly one end handler per use.
			skill.OnSkillEnd += OnStopSkill;
		}

		private void OnStopSkill(BossSkillHolder skill)
		{
			skill.OnSkillEnd -= OnStopSkill;
			base.BossAnimator.ResetTrigger(OnJumpHash);
			base.BossAnimator.ResetTrigger(AnimatorHash.TriggerShot);
			base.BossAnimator.ResetTrigger(AnimatorHash.TriggerRollSnow);
			base.BossAnimator.ResetTrigger(AnimatorHash.TriggerWallBounce);
		}

		public override void OnStartClient()
		{
			base.OnStartClient();
			base.OnUseSkillEvent += OnUseSkill;
		}

		public override void OnStopClient()
		{
			base.OnStopClient();
			base.OnUseSkillEvent -= OnUseSkill;
		}

		private void Update()
		{
			base.BossWatch.SetWatchDir(base.BossMove.MoveDirection);
		}

		private void OnClientDeadEvent(AttackEvent attackEvent)
		{
			// The death event also reaches clients, but only the server runs the thaw.
			if (!NetworkServer.active)
			{
				return;
			}
			if (MonoSingleton<BossRingContaner>.IsExist && (bool)MonoSingleton<BossRingContaner>.Instance.CurrentBossRing)
			{
				// The cast yields null for any other ring type, and the null check then skips the
				// RPC.
				SnowmanBossRing snowmanBossRing = MonoSingleton<BossRingContaner>.Instance.CurrentBossRing as SnowmanBossRing;
				snowmanBossRing?.RpcPlaySnowEffect();
			}

			UnfreezePlayers().Forget();
		}

		private async UniTask UnfreezePlayers()
		{
			var go = PoolManager.Get(eraserPrefab, Vector2.zero, Quaternion.identity);
			go.SetActive(true);
			// Scales the eraser from 0 to 50 over 2 seconds and waits for it to finish, so players
			// thaw only after it has fully grown. AddTo ties the motion to the eraser's lifetime.
			await LMotion.Create(Vector2.zero, Vector2.one * 50f, 2f)
				.BindToLocalScaleXY(go.transform)
				.AddTo(go);

			var players = PlayerManager.Players.Select(x => x.Player);
			foreach (var player in players)
			{
				if (player.LastingEffectHolder.HasEffect<FreezeEffect>())
				{
					var freezeEffect	= player.LastingEffectHolder.GetEffect<FreezeEffect>();
					if (freezeEffect != null)
					{
						player.LastingEffectHolder.Remove(freezeEffect);
					}
				}
				if (player.LastingEffectHolder.HasEffect<FreezingEffect>())
				{
					var freezingEffect	= player.LastingEffectHolder.GetEffect<FreezingEffect>();
					if (freezingEffect != null)
					{
						player.LastingEffectHolder.Remove(freezingEffect);
					}
				}
			}

			// Keeps the eraser for 10,000 ms, then hands it back to the pool with a 2.5 delay.
			await UniTask.Delay(10_000);
			PoolManager.Release(go, 2.5f);
		}
	}
}
