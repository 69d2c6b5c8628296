/*
 * Collects debris components on enable and sets them all off together when Explode is called.
 */
using System.Collections.Generic;
using UnityEngine;

public class WallBossDebrisExploder : MonoBehaviour {
	private List<WallBossDebris> _debrisList = new List<WallBossDebris>();

	private void OnEnable() {
		_debrisList.Clear();
		// Searches the whole scene, not only this object's children, and is refreshed on each
		// enable.
		_debrisList.AddRange(FindObjectsByType<WallBossDebris>(FindObjectsSortMode.None));
	}

	public void Explode() {
		foreach (WallBossDebris debris in _debrisList) {
			debris.GoDebrisParticle();
		}
	}
}
