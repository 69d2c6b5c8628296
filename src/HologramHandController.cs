/*
 * Draws one hologram of a hand that turns with the owning player's facing. It stores an extra
 * angle and a scale, and applies the rotation in the LastUpdate player-loop stage. The angle is
 * mirrored when the player is not facing left. Transparency goes to every child material's _Blink
 * float, multiplied by whether the check renderer is enabled. Update re-applies it when that
 * renderer's enabled state changes.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Random = UnityEngine.Random;
using Helpers;
using ZLinq;

/// <summary>
/// 손동작 유령을 표시하는 클래스
/// </summary>
public class HologramHandController : MonoBehaviour
{
	private float _additionalAngle = 0;
	private Vector2 _scale = Vector2.one;
	private Player _player;
	private Material[] _materials = Array.Empty<Material>();
	private float _alpha = 0;

	[SerializeField] SpriteRenderer _activeCheckRenderer;
	[SerializeField] SpriteRenderer weaponSpriteRenderer;
	[SerializeField] Transform sellTransform;
	[SerializeField] Transform magTransform;

	[SerializeField] private Animator _animator;
	public (float angle, Vector2 scale) GetAngleAndScale() => (_additionalAngle, _scale);
	/// <summary>
	/// The parent Player is looked up on first access and cached.
	/// </summary>
	public Player Player => _player ?? (_player = GetComponentInParent<Player>());
	public SpriteRenderer WeaponSpriteRenderer => weaponSpriteRenderer;
	public Transform SellTransform => sellTransform;
	public Transform MagTransform => magTransform;

	private void Awake()
	{
		// Renderer.materials returns per-renderer material instances, including those of inactive
		// children. Setting _Blink on them therefore changes only this hologram.
		_materials = GetComponentsInChildren<Renderer>(true).SelectMany(r => r.materials).ToArray();
		// OnLastUpdate is scheduled in PlayerLoopTiming.LastUpdate and stops when this object is
		// destroyed.
		UpdateEventHelper.Create(OnLastUpdate, PlayerLoopTiming.LastUpdate, this.GetCancellationTokenOnDestroy());
	}

	public void SetAngle(float angle)
	{
		_additionalAngle = angle;
	}

	public void SetScale(Vector2 scale)
	{
		_scale = scale;
		transform.localScale = new Vector3(scale.x, scale.y, 1);
	}

	private bool _prevEnabled;
	private void Update()
	{
		// Alpha is pushed again only on frames where the check renderer's enabled state differs
		// from the one last applied.
		if (_prevEnabled != _activeCheckRenderer.enabled)
		{
			ApplyAlpha();
		}
	}

	public void SetAlpha(float alpha)
	{
		_alpha = alpha;
		ApplyAlpha();
	}

	private void ApplyAlpha()
	{
		foreach (var material in _materials)
		{
			if (material == null) continue;
			_prevEnabled = _activeCheckRenderer.enabled;
			// _Blink gets the alpha while the check renderer is enabled and 0 while it is
			// disabled. For example, alpha 0.5 gives 0.5 when enabled and 0 when disabled.
			material.SetFloat("_Blink", _alpha * (_prevEnabled ? 1 : 0));
		}
	}

	public void SetWeaponInfo(Vector2 sellPosition, Vector2 magPosition)
	{
		sellTransform.localPosition = sellPosition;
		MagTransform.localPosition = magPosition;
	}

	void OnLastUpdate()
	{
		if(Player == null)
			return;
		
		var angle = _additionalAngle;
		// When the player is not watching left the angle flips sign, so 30 becomes -30 and the
		// hand mirrors the facing.
		if(!Player.Watching.IsWatchingLeft)
			angle *= -1;
		transform.localRotation = Quaternion.Euler(0, 0, angle);
	}
}
