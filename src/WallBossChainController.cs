/*
 * Drives one networked chain that links a pressure plate to a target supplied by the boss, using a
 * dissolve effect on its line to fade in and out. The owner parents it to a plate with SetPlate,
 * and SetWallBoss must run before activation, because ClientActivateChain does nothing without a
 * boss. Activation aims the spring, starts it and fades the line in, and the spring's arrival
 * callback plays the hit effect. Deactivation stops the spring, fades the line out and can return
 * the object to the pool afterwards.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using Data;
using Items;
using CyvaVan.Data;
using Mirror;
using UnityEngine;

[RequireComponent(typeof(RingRopeSpring))]
public class WallBossChainController : NetworkBehaviour, IPoolable, IPoolSpawn, IPoolDespawn {
	/// <summary>
	/// Fade time used when dissolve rises (fading the chain out), for example the 3 second fade on
	/// deactivation.
	/// </summary>
	[SerializeField] private float _plusDissolveDuration = 3f;
	/// <summary>
	/// Fade time used when dissolve falls (fading the chain in), for example the 0.4 second fade on
	/// activation.
	/// </summary>
	[SerializeField] private float _minusDissolveDuration = 0.4f;
	private static readonly int DissolveAmountHash = Shader.PropertyToID("_DissolveAmount");

	private RingRopeSpring _ringRopeSpring;
	private LineRenderer _lineRenderer;

	[SerializeField] private AnimationCurve _dissolveCurve;
	[SerializeField] private GameObject _chainHitEffectPrefab;

	/// <summary>
	/// Last dissolve value written, which is the starting point for the next fade; 1 means fully
	/// dissolved.
	/// </summary>
	private float _currentDissolve;
	/// <summary>
	/// Cancels the running fade when a new one starts, so only one fade writes to the material at a
	/// time.
	/// </summary>
	private CancellationTokenSource _cts;

	public WallBoss WallBoss;

	private void Awake() {
		_ringRopeSpring = GetComponent<RingRopeSpring>();
		// Subscribed once for the object's lifetime, so a pooled chain keeps its handler across
		// reuse.
		_ringRopeSpring.OnReachedTarget += OnChainReachedTarget;
		_lineRenderer = GetComponent<LineRenderer>();
	}

	/// <summary>
	/// Zeroes the local position so the chain's origin sits exactly on the plate.
	/// </summary>
	public void SetPlate(Transform pressurePlate) {
		transform.SetParent(pressurePlate);
		transform.localPosition = Vector3.zero;
	}

	private void OnChainReachedTarget() {
		// The effect and sound play only when a prefab, a boss and a spring target are all set.
		if (_chainHitEffectPrefab != null && WallBoss != null && _ringRopeSpring.TargetTransform != null) {
			NetworkSingleton<EffectManager>.Instance.CreateEffect(_chainHitEffectPrefab, _ringRopeSpring.TargetTransform.position, Quaternion.identity);
			MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData{
				SoundEnum = SoundEnum.Wallman_ChainConnect,
				Position = _ringRopeSpring.TargetTransform.position,
				Volume = 1f,
				MinDistance = 0.5f,
				MaxDistance = 30f,
			});
		}
	}

	/// <summary>
	/// Runs on clients, so each client aims the chain and plays the hologram sound at the chain's
	/// position.
	/// </summary>
	[ClientRpc]
	public void ActivateChain() {
		ClientActivateChain();
		MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData{
			SoundEnum = SoundEnum.WallMan_HologramChain,
			Position = _ringRopeSpring.transform.position,
			Volume = 1f,
			MinDistance = 0.5f,
			MaxDistance = 30f,
		});
	}

	/// <summary>
	/// The target depends on the chain's current position, so call this after SetPlate has placed
	/// it.
	/// </summary>
	public void ClientActivateChain() {
		if (WallBoss == null) {
			return;
		}

		Transform chainTarget = WallBoss.GetChainTarget(transform.position);
		_ringRopeSpring.SetTarget(chainTarget);
		_ringRopeSpring.Go();
		// Fade toward 0 (visible) is not awaited, so the spring moves while the line fades in.
		MaterialDissolve(0f).Forget();
	}

	[ClientRpc]
	public void DeactivateChain(bool release) {
		ClientDeactivateChain(release);
	}

	public void ClientDeactivateChain(bool release) {
		// Stops the spring first so the line holds still while it dissolves away.
		_ringRopeSpring.StopStayPositions();
		DeactivateChainAsync(release).Forget();
	}

	/// <summary>
	/// The release into the pool happens only after the fade finishes; if a newer fade cancels this
	/// one, the await ends in cancellation and the release does not run.
	/// </summary>
	public async UniTask DeactivateChainAsync(bool release = false) {
		await MaterialDissolve(1f);
		if (release) {
			NetworkPoolManager.Release(this);
		}
	}

	[ClientRpc]
	public void SetWallBoss(WallBoss wallBoss) {
		WallBoss = wallBoss;
	}

	/// <summary>
	/// Maps linear progress through the dissolve curve; for example, going from 1 to 0 over 0.4
	/// seconds, at 0.2 seconds t is 0.5 and the value written is the curve at 0.5.
	/// </summary>
	private async UniTask MaterialDissolve(float targetDissolve) {
		_cts?.Cancel();
		_cts = new CancellationTokenSource();
		// Reading material gives this renderer its own instance, so fades on one chain don't
		// change other chains.
		Material material = _lineRenderer.material;
		float startTime = Time.time;
		float startDissolve = _currentDissolve;
		float duration = targetDissolve > _currentDissolve ? _plusDissolveDuration : _minusDissolveDuration;
		while (Time.time - startTime < duration) {
			float t = Mathf.Clamp01((Time.time - startTime) / duration);
			float dissolve = _dissolveCurve.Evaluate(Mathf.Lerp(startDissolve, targetDissolve, t));
			_currentDissolve = dissolve;
			material.SetFloat(DissolveAmountHash, dissolve);
			await UniTask.Yield(_cts.Token);
		}

		// Writes the exact target, because the loop can end with the curve's value just short of
		// it.
		material.SetFloat(DissolveAmountHash, targetDissolve);
		_currentDissolve = targetDissolve;
	}

	/// <summary>
	/// Reset to fully dissolved so a reused pooled chain starts invisible and the next fade in
	/// begins from 1.
	/// </summary>
	public void OnSpawned() {
		_currentDissolve = 1f;
		_lineRenderer.material.SetFloat(DissolveAmountHash, 1f);
	}

	public void OnDespawned() {
		_currentDissolve = 1f;
		_lineRenderer.material.SetFloat(DissolveAmountHash, 1f);
	}
}
