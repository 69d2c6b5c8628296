/*
 * Copies a frost render texture from the GPU into a CPU byte array and, on every physics step,
 * freezes players and enemies standing in frost while a living boss is set. FixedUpdate calls
 * UpdateMap, which keeps at most one asynchronous readback in flight and is throttled by
 * readbackEveryNFrames. The readback callback refills _cpuMap, which IsInFrost samples. The
 * client-side loop sends its results through two commands that need no authority. The server
 * checks the conditions again, clamps the value and broadcasts it with RpcSyncFreezingStack.
 * SetBoss must be called first, because every step skips entities while no living boss is set.
 */
using System;
using LastingEffects;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering;

namespace Prototype.Boss.SnowmanBoss
{
	public class FrostMap : NetworkBehaviour
	{
		[SerializeField] private RenderTexture mapTexture;

		// How often to issue a GPU readback, in frames.
		// 1 = every frame, 2 = every other frame, etc.
		[SerializeField, Range(1, 8)] private int readbackEveryNFrames = 1;

		private const float FIXED_FREEZE_STRENGTH = 0.5f;

		private LivingEntity _boss;
		/// <summary>
		/// Holds the first _w * _h bytes of the latest readback, read row by row as y * _w + x. It
		/// uses a persistent allocation, which is freed on resize or in OnDestroy.
		/// </summary>
		private Unity.Collections.NativeArray<byte> _cpuMap;
		private int _w;
		private int _h;
		/// <summary>
		/// True while a readback request is in flight, so UpdateMap issues no new request until the
		/// callback clears it.
		/// </summary>
		private bool _pending;
		private int _frame;

		private void Awake()
		{
			_w = mapTexture.width;
			_h = mapTexture.height;
			_cpuMap
				= new Unity.Collections.NativeArray<byte>(_w * _h, Unity.Collections.Allocator.Persistent);
		}

		public void SetBoss(LivingEntity boss)
		{
			_boss = boss;
		}

		public void ClearMap()
		{
			RenderTexture prevTarget = RenderTexture.active;
			RenderTexture.active = mapTexture;
			GL.Clear(true, true, Color.black);
			RenderTexture.active = prevTarget;
		}

		private void UpdateMap()
		{
			// Handle render texture resize
			if (_w != mapTexture.width || _h != mapTexture.height)
			{
				_w = mapTexture.width;
				_h = mapTexture.height;
				if (_cpuMap.IsCreated) _cpuMap.Dispose();
				_cpuMap = new Unity.Collections.NativeArray<byte>(_w * _h, Unity.Collections.Allocator.Persistent);
			}

			if (_pending) return;

			// Frame throttle
			_frame++;
			// The counter advances only while nothing is pending. With readbackEveryNFrames = 3,
			// requests go out when _frame reaches 3, 6, 9 and so on. Mathf.Max keeps a zero
			// setting from dividing by zero.
			if (_frame % Mathf.Max(1, readbackEveryNFrames) != 0) return;

			_pending = true;
			AsyncGPUReadback.Request(mapTexture, 0, request =>
			{
				// The callback can arrive after this component is destroyed. Unity's null check
				// stops it from touching the disposed array. _pending is cleared before the error
				// check, so a failed request does not block later ones.
				if (this == null) return;
				_pending = false;
				if (request.hasError) return;

				var data = request.GetData<byte>(0);
				// The texture may be resized between the request and the callback, so the copy
				// never goes past either buffer.
				int copyLen = Mathf.Min(data.Length, _cpuMap.Length);
				Unity.Collections.NativeArray<byte>.Copy(data, 0, _cpuMap, 0, copyLen);
			});
		}

		public bool IsInFrost(Vector2 point)
		{
			if (!_cpuMap.IsCreated || _cpuMap.Length == 0) return false;

			// Treats the map as a 20-unit square centred on the origin. For example, the point (5,
			// -5) becomes uv (0.75, 0.25), and points beyond ±10 on either axis return false.
			Vector2 uv = point / 20f + new Vector2(0.5f, 0.5f);
			if (uv.x < 0 || uv.x > 1 || uv.y < 0 || uv.y > 1) return false;

			int x = Mathf.Clamp((int)(uv.x * _w), 0, _w - 1);
			int y = Mathf.Clamp((int)(uv.y * _h), 0, _h - 1);
			return _cpuMap[y * _w + x] > 80;
		}
		private void FixedUpdate()
		{
			UpdateMap();

			foreach (var entity in EntityManager.Instance.LivingEntities)
			{
				// The Vector3 position converts to a Vector2, so only x and y are sampled.
				if (entity == null || entity.IsDead || !IsInFrost(entity.transform.position)) continue;
				if ((entity.EntityType & EntityType.Boss) != 0)
					continue;

				if (!entity.EntityType.HasAnyFlag(EntityType.Player) && !entity.EntityType.HasAnyFlag(EntityType.Enemy))
					continue;
				// 이미 FreezeEffect 상태인 엔티티는 FreezingEffect 적용 제외
				if (entity.LastingEffectHolder.HasEffect<FreezeEffect>())
					continue;
				// 구르는 Player는 FreezingEffect 적용 제외
				if (entity is Player playerEntity && playerEntity.PlayerRoll is { IsRolling: true })
					continue;
				// 보스가 죽었거나 없으면 새로 FreezingEffect를 적용하지 않음
				if (_boss == null || _boss.IsDead)
					continue;

				if (!entity.LastingEffectHolder.HasEffect<FreezingEffect>())
					CmdAddFreezingEffect(entity);

				var effect = entity.LastingEffectHolder.GetEffect<FreezingEffect>();
				if (effect != null)
				{
					// In FixedUpdate, Time.deltaTime equals the fixed step, so at 0.02 s the stack
					// rises by 0.01. If the effect is not yet present locally, this step adds
					// nothing.
					float newStack = effect.CurrentStack.Value + Time.deltaTime * FIXED_FREEZE_STRENGTH;
					CmdUpdateFreezingStack(entity, newStack);
				}
			}
		}

		[Command(requiresAuthority = false)]
		private void CmdAddFreezingEffect(LivingEntity entity)
		{
			// Any client may call this, so the server repeats the checks against its own state
			// before adding the effect.
			if (entity == null || entity.IsDead) return;
			// 보스가 죽었거나 없으면 새로 FreezingEffect를 적용하지 않음
			if (_boss == null || _boss.IsDead)
				return;
			if (entity.LastingEffectHolder.HasEffect<FreezingEffect>())
				return;
			entity.LastingEffectHolder.Add(new FreezingEffect(_boss));
		}

		[Command(requiresAuthority = false)]
		private void CmdUpdateFreezingStack(LivingEntity entity, float newStack)
		{
			if (entity == null || entity.IsDead) return;
			if ((entity.EntityType & EntityType.Boss) != 0) return;
			if (!entity.EntityType.HasAnyFlag(EntityType.Player) && !entity.EntityType.HasAnyFlag(EntityType.Enemy))
				return;
			// 보스가 죽었거나 없으면 FreezingEffect를 증가시키지 않음
			if (_boss == null || _boss.IsDead)
				return;
			var effect = entity.LastingEffectHolder.GetEffect<FreezingEffect>();
			if (effect == null) return;
			if (float.IsNaN(newStack) || float.IsInfinity(newStack)) return;
			// 클라이언트 계산값을 한 틱 증가량 범위로 제한 + RPC로 전체 클라이언트에 동기화
			float current = effect.CurrentStack.Value;
			// The server accepts only growth of up to one tick and never a decrease. For example,
			// with current 1.0 and a step of 0.02, any request becomes a value from 1.0 to 1.01.
			newStack = Mathf.Clamp(newStack, current, current + Time.fixedDeltaTime * FIXED_FREEZE_STRENGTH);
			effect.CurrentStack.Value = newStack;
			entity.LastingEffectHolder.RpcSyncFreezingStack(newStack);
		}
		private void OnDestroy()
		{
			if (_cpuMap.IsCreated) _cpuMap.Dispose();
		}
	}
}
