/*
 * Mine that arms on landing: it shows a circular warning range of DetectRange and enables its
 * sensor. OnDetected explodes it on the server only once armed. A pool spawn disarms it and hides
 * the sensor again.
 */
using Data;

using Mirror;

using R3;

using Sound;
using Sound.Data;

using UnityEngine;

public class LandMineItem : GroundedItemEvent, IPoolable, IPoolSpawn, IPoolDespawn
{
	[SerializeField] private ExplosionHandle explosionHandle;

	/// <summary>
	/// Stays false until landing, so detections while the mine is thrown or carried do nothing.
	/// </summary>
	bool _isDetectable = false;

	[SerializeField] private float DetectRange = 2f;

	[SerializeField] GameObject Sensor;

	public override void GroundedEvent()
	{
		var warningRange = NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(
			WarningType.Circle,
			Item.itemSpriteTransform.position,
			Item.itemSpriteTransform.position,
			1,
			explosionHandle.transform,
			DetectRange,
			0.5f);
		NetworkSingleton<WarningRangeManager>.Instance.SpawnWarningRange(warningRange);

		_isDetectable = true;
		Sensor.SetActive(true);
	}

	public void OnDetected()
	{
		if (!_isDetectable)
		{
			return;
		}

		// Only the server triggers the explosion, so it happens once.
		if (NetworkServer.active)
		{
			explosionHandle.CmdExplosion(Item);
		}
	}

	public void OnSpawned()
	{
		_isDetectable = false;
		Sensor.SetActive(false);
	}

	public void OnDespawned()
	{
		Sensor.SetActive(false);
	}
}
