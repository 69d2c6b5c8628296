/*
 * Fires spikes at the given positions that lie inside a plus-shaped, horizontal-bar or
 * vertical-bar region around the skill's current center, sweeping outward from the center in
 * distance bands. ExecutePattern filters the positions once through FilterCrossPositions, then
 * runs ExecuteCrossCycle _waveCount times. Each cycle regroups the same filtered list with
 * CreateDistanceWaves and fires band by band. After the last cycle it waits for the skill's fall
 * and scatter times before raising OnAttackEnd. IsPositionInCross repeats the shape test for a
 * single point and DebugDrawCross outlines the arms, so the three copies of the shape rule must
 * change together.
 */
using System.Collections.Generic;
using UnityEngine;
using Cysharp.Threading.Tasks;
using ZLinq;

[System.Serializable]
public class SpikeCrossScatterPattern : ScatterPatternBase
{
	[Header("십자가 패턴 설정")]
	[SerializeField] private CrossPatternType _patternType = CrossPatternType.Cross;
	/// <summary>
	/// Half-length of each arm: a point qualifies only when its offset along the arm is at most
	/// this value, so 3 gives arms 6 units tip to tip.
	/// </summary>
	[SerializeField] private float _crossWidth = 3f;
	/// <summary>
	/// Full width of an arm; the shape tests compare against half of it, so 1 accepts offsets up to
	/// 0.5 across the arm.
	/// </summary>
	[SerializeField] private float _armThickness = 1f;
	/// <summary>
	/// Radial cut-off applied before the arm test, so longer arms are trimmed to this circle; it
	/// also caps the travel distance that paces the bands.
	/// </summary>
	[SerializeField] private float _maxDistance = 10f;
	/// <summary>
	/// Only sets the pause between distance bands, through the travel distance divided by this
	/// speed.
	/// </summary>
	[SerializeField] private float _waveSpeed = 5f;
	[SerializeField] private int _waveCount = 2;
	[SerializeField] private float _cycleInterval = 1f;
	[SerializeField] private bool _includeCenter = true;
	
	public CrossPatternType PatternType
	{
		get => _patternType;
		set => _patternType = value;
	}
	
	public float CrossWidth
	{
		get => _crossWidth;
		// The setters clamp, but the inspector and Unity serialization write the backing fields
		// directly, so these floors hold only for assignments through the properties.
		set => _crossWidth = Mathf.Max(0.5f, value);
	}
	
	public float ArmThickness
	{
		get => _armThickness;
		set => _armThickness = Mathf.Max(0.1f, value);
	}
	
	public float MaxDistance
	{
		get => _maxDistance;
		set => _maxDistance = Mathf.Max(0.1f, value);
	}
	
	public float WaveSpeed
	{
		get => _waveSpeed;
		set => _waveSpeed = Mathf.Max(0.1f, value);
	}
	
	public int WaveCount
	{
		get => _waveCount;
		set => _waveCount = Mathf.Max(1, value);
	}
	
	public float CycleInterval
	{
		get => _cycleInterval;
		set => _cycleInterval = Mathf.Max(0f, value);
	}
	
	public bool IncludeCenter
	{
		get => _includeCenter;
		set => _includeCenter = value;
	}
	
	public enum CrossPatternType
	{
		Horizontal,
		Vertical,
		Cross
	}
	
	public override async UniTask ExecutePattern(IScatterSkill skill, List<Vector2> positions)
	{
		// An empty list returns before OnAttackEnd is raised.
		if (positions.Count == 0)
		{
			return;
		}
		
		Vector2 centerPos = skill.GetCurrentCenterPosition();
		// The center is read once and the filtering done once, so every cycle hits the same spots
		// even if the center moves meanwhile.
		var crossPositions = FilterCrossPositions(positions, centerPos);
		
		for (int cycle = 0; cycle < _waveCount; cycle++)
		{
			await ExecuteCrossCycle(skill, crossPositions, centerPos);
			
			// The interval is waited only between cycles, not after the last one.
			if (cycle < _waveCount - 1)
			{
				await UniTask.WaitForSeconds(_cycleInterval, cancellationToken: skill.GetCancellationToken());
			}
		}

		// Gives the last fired spikes time to land before OnAttackEnd is raised.
		await UniTask.WaitForSeconds(skill.FirstBulletFallDuration + skill.ScatterWaitTime, cancellationToken: skill.GetCancellationToken());
		OnAttackEnd?.Invoke();
	}
	
	private List<Vector2> FilterCrossPositions(List<Vector2> positions, Vector2 centerPos)
	{
		var crossPositions = new List<Vector2>();
		float armHalfThickness = _armThickness * 0.5f;
		
		foreach (var pos in positions)
		{
			Vector2 relativePos = pos - centerPos;
			float absX = Mathf.Abs(relativePos.x);
			float absY = Mathf.Abs(relativePos.y);
			float distance = relativePos.magnitude;
			
			if (distance > _maxDistance)
			{
				continue;
			}
			
			// A point within half the arm thickness of the center is accepted before the arm test
			// when _includeCenter is set; with the default sizes such a point also lies inside
			// both arms.
			if (_includeCenter && distance <= armHalfThickness)
			{
				crossPositions.Add(pos);
				continue;
			}
			
			bool isInCross = false;
			
			switch (_patternType)
			{
				case CrossPatternType.Horizontal:
					isInCross = absY <= armHalfThickness && absX <= _crossWidth;
					break;
					
				case CrossPatternType.Vertical:
					isInCross = absX <= armHalfThickness && absY <= _crossWidth;
					break;
					
				case CrossPatternType.Cross:
					// With crossWidth 3 and armThickness 1, relative offset (2, 0.4) passes the
					// horizontal arm, while (0.4, 3.5) fails the vertical arm because 3.5 is over
					// 3.
					bool horizontalArm = absY <= armHalfThickness && absX <= _crossWidth;
					bool verticalArm = absX <= armHalfThickness && absY <= _crossWidth;
					isInCross = horizontalArm || verticalArm;
					break;
			}
			
			if (isInCross)
			{
				crossPositions.Add(pos);
			}
		}
		
		return crossPositions;
	}
	
	private async UniTask ExecuteCrossCycle(IScatterSkill skill, List<Vector2> crossPositions, Vector2 centerPos)
	{
		// Nothing inside the shape means no shots this cycle, though ExecutePattern still waits
		// out every interval.
		if (crossPositions.Count == 0)
		{
			return;
		}

		var distanceWaves = CreateDistanceWaves(crossPositions, centerPos);
		
		if (distanceWaves.Count == 0)
		{
			return;
		}
		
		// Bands are paced so the sweep covers the shorter of arm length and cut-off at _waveSpeed,
		// capped at 0.2 s per band: width 3, cut-off 10, speed 5 and 4 bands give 3 / 5 / 4 = 0.15
		// s.
		float maxTravelDistance = Mathf.Min(_crossWidth, _maxDistance);
		float waveInterval = distanceWaves.Count > 1 ? Mathf.Min(0.2f, maxTravelDistance / _waveSpeed / distanceWaves.Count) : 0f;
		
		for (int waveIndex = 0; waveIndex < distanceWaves.Count; waveIndex++)
		{
			var wavePositions = distanceWaves[waveIndex];
			
			foreach (var pos in wavePositions)
			{
				// Every spike in this pattern is fired with the full-warning flag set.
				skill.ShotBulletToTarget(pos, true);
			}
			
			if (waveIndex < distanceWaves.Count - 1)
			{
				await UniTask.WaitForSeconds(waveInterval, cancellationToken: skill.GetCancellationToken());
			}
		}
	}
	
	private List<List<Vector2>> CreateDistanceWaves(List<Vector2> positions, Vector2 centerPos)
	{
		if (positions.Count == 0)
		{
			return new List<List<Vector2>>();
		}
		
			// Sorted nearest first so the bands fire from the center outward.
			var sortedByDistance = positions.OrderBy(pos => Vector2.Distance(pos, centerPos)).ToList();
		
		var waves = new List<List<Vector2>>();
		var currentWave = new List<Vector2>();
		float currentWaveDistance = -1f;
		
		foreach (var pos in sortedByDistance)
		{
			float distance = Vector2.Distance(pos, centerPos);
			
			// A point joins the current band when its distance is within 0.3 of the previous
			// point's, not the band's first, so a run such as 1.0, 1.2, 1.4, 1.6 stays one band
			// though it spans 0.6.
			if (currentWaveDistance < 0f || Mathf.Abs(distance - currentWaveDistance) <= 0.3f)
			{
				currentWave.Add(pos);
			}
			else
			{
				if (currentWave.Count > 0)
				{
					waves.Add(currentWave);
					currentWave = new List<Vector2>();
				}
				currentWave.Add(pos);
			}
			
			// Tracks the last point added, which is what lets the 0.3 step chain.
			currentWaveDistance = distance;
		}
		
		// Flushes the final band, which the loop never adds itself.
		if (currentWave.Count > 0)
		{
			waves.Add(currentWave);
		}
		
		return waves;
	}
	
	/// <summary>
	/// Outlines each arm by its two long edges for duration seconds, red for horizontal and blue
	/// for vertical; the arm ends and the _maxDistance cut-off are not drawn.
	/// </summary>
	public void DebugDrawCross(Vector2 centerPos, float duration = 5f)
	{
		float armHalfThickness = _armThickness * 0.5f;
		
		switch (_patternType)
		{
			case CrossPatternType.Horizontal:
				Vector2 hLeft = centerPos + new Vector2(-_crossWidth, 0f);
				Vector2 hRight = centerPos + new Vector2(_crossWidth, 0f);
				Debug.DrawLine(hLeft + new Vector2(0f, armHalfThickness), hRight + new Vector2(0f, armHalfThickness), Color.red, duration);
				Debug.DrawLine(hLeft + new Vector2(0f, -armHalfThickness), hRight + new Vector2(0f, -armHalfThickness), Color.red, duration);
				break;
				
			case CrossPatternType.Vertical:
				Vector2 vBottom = centerPos + new Vector2(0f, -_crossWidth);
				Vector2 vTop = centerPos + new Vector2(0f, _crossWidth);
				Debug.DrawLine(vBottom + new Vector2(armHalfThickness, 0f), vTop + new Vector2(armHalfThickness, 0f), Color.blue, duration);
				Debug.DrawLine(vBottom + new Vector2(-armHalfThickness, 0f), vTop + new Vector2(-armHalfThickness, 0f), Color.blue, duration);
				break;
				
			case CrossPatternType.Cross:
				Vector2 hl = centerPos + new Vector2(-_crossWidth, 0f);
				Vector2 hr = centerPos + new Vector2(_crossWidth, 0f);
				Debug.DrawLine(hl + new Vector2(0f, armHalfThickness), hr + new Vector2(0f, armHalfThickness), Color.red, duration);
				Debug.DrawLine(hl + new Vector2(0f, -armHalfThickness), hr + new Vector2(0f, -armHalfThickness), Color.red, duration);
				
				Vector2 vb = centerPos + new Vector2(0f, -_crossWidth);
				Vector2 vt = centerPos + new Vector2(0f, _crossWidth);
				Debug.DrawLine(vb + new Vector2(armHalfThickness, 0f), vt + new Vector2(armHalfThickness, 0f), Color.blue, duration);
				Debug.DrawLine(vb + new Vector2(-armHalfThickness, 0f), vt + new Vector2(-armHalfThickness, 0f), Color.blue, duration);
				break;
		}
		
		// The yellow marker is a fixed 0.2-unit cross, not the accepted center radius.
		if (_includeCenter)
		{
			Debug.DrawRay(centerPos, Vector2.up * 0.2f, Color.yellow, duration);
			Debug.DrawRay(centerPos, Vector2.down * 0.2f, Color.yellow, duration);
			Debug.DrawRay(centerPos, Vector2.left * 0.2f, Color.yellow, duration);
			Debug.DrawRay(centerPos, Vector2.right * 0.2f, Color.yellow, duration);
		}
	}
	
	/// <summary>
	/// Applies the same checks as the per-point test in FilterCrossPositions, in the same order:
	/// distance cut-off, center disc, then arms.
	/// </summary>
	public bool IsPositionInCross(Vector2 position, Vector2 centerPos)
	{
		Vector2 relativePos = position - centerPos;
		float absX = Mathf.Abs(relativePos.x);
		float absY = Mathf.Abs(relativePos.y);
		float distance = relativePos.magnitude;
		float armHalfThickness = _armThickness * 0.5f;
		
		if (distance > _maxDistance)
		{
			return false;
		}
		
		if (_includeCenter && distance <= armHalfThickness)
		{
			return true;
		}
		
		switch (_patternType)
		{
			case CrossPatternType.Horizontal:
				return absY <= armHalfThickness && absX <= _crossWidth;
				
			case CrossPatternType.Vertical:
				return absX <= armHalfThickness && absY <= _crossWidth;
				
			case CrossPatternType.Cross:
				bool horizontalArm = absY <= armHalfThickness && absX <= _crossWidth;
				bool verticalArm = absX <= armHalfThickness && absY <= _crossWidth;
				return horizontalArm || verticalArm;
				
			// Reached only by values outside the three declared members, such as a cast integer.
			default:
				return false;
		}
	}
}
