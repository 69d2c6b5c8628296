/*
 * Keeps a pool of hologram hands parented under this transform. Adding one takes a pooled hand or
 * instantiates the prefab, tells the current weapon if it implements IAddableDirectionWeapon, and
 * then sets angle, scale, full alpha and the last saved weapon info. Removing one notifies the
 * weapon, sets alpha to 0, deactivates the hand and returns it to the pool. Weapon info and
 * weapon-sprite scale updates reach only the hands in use.
 */
using System.Collections.Generic;
using UnityEngine;

public class HologramHandControllerController : MonoBehaviour
{
	[SerializeField] HologramHandController hologramHandControllerPrefab;

	private Player _player;

	/// <summary>
	/// Keeps the last weapon info, so hands added later get it too. Before any SetWeaponInfo call,
	/// both positions are zero.
	/// </summary>
	private (Vector2 sellPosition, Vector2 magPosition) _saveInfoData;

	private void Awake()
	{
		_player = GetComponentInParent<Player>();
	}

	private List<HologramHandController> _pooledHologramHandControllers = new List<HologramHandController>();
	private List<HologramHandController> _usingHologramHandControllers = new List<HologramHandController>();
	public HologramHandController AddHologramHandController(float angle, Vector2 scale = default)
	{
		// A default (0,0) scale becomes (1,1), so a zero scale cannot be asked for through this
		// parameter.
		scale = scale == default ? Vector2.one : scale;
		HologramHandController holo;
		if (_pooledHologramHandControllers.Count > 0)
		{
			// The first pooled hand is reused. RemoveAt(0) shifts the rest of the list down.
			holo = _pooledHologramHandControllers[0];
			_pooledHologramHandControllers.RemoveAt(0);
		}
		else
		{
			holo = Instantiate(hologramHandControllerPrefab, transform);
		}

		if (_player != null)
		{
			if (_player.WeaponHandler.CurrentWeapon is IAddableDirectionWeapon weapon)
			{
				// The weapon is notified before the hand's angle, scale and alpha are set.
				weapon.OnAddDirection(holo);
			}
		}
		
		holo.SetAngle(angle);
		holo.SetScale(scale);
		holo.SetAlpha(1f);
		holo.gameObject.SetActive(true);
        // Each new or reused hand gets the saved positions, even if the weapon info changed while
        // it sat in the pool.
        holo.SetWeaponInfo(_saveInfoData.sellPosition, _saveInfoData.magPosition);
		_usingHologramHandControllers.Add(holo);
        
		return holo;
	}

	public void RemoveHologramHandController(HologramHandController hologramHandController)
	{
		if (_player != null)
		{
			if (_player.WeaponHandler.CurrentWeapon is IAddableDirectionWeapon weapon)
			{
				weapon.OnRemoveDirection(hologramHandController);
			}
		}
		
		_usingHologramHandControllers.Remove(hologramHandController);
		_pooledHologramHandControllers.Add(hologramHandController);
		// Alpha is reset to 0 before deactivation. Add sets it back to 1 on reuse.
		hologramHandController.SetAlpha(0f);
		hologramHandController.gameObject.SetActive(false);
	}

	public void SetWeaponInfo(Vector2 sellPosition, Vector2 magPosition)
	{
		_saveInfoData = (sellPosition, magPosition);
		foreach (var holo in _usingHologramHandControllers)
			holo.SetWeaponInfo(sellPosition, magPosition);
	}

	public void ChangeWeaponRendererScale(float scale)
	{
		// Only hands in use are rescaled. Pooled hands keep their old weapon-sprite scale, and Add
		// does not reset it.
		foreach (var holo in _usingHologramHandControllers)
		{
			holo.WeaponSpriteRenderer.transform.localScale = new Vector3(scale, scale, 1);
		}
	}
}
