/*
 * Tiles a square spawn range with equal cells, leaves out cells covered by any exclude bound, and
 * spawns at random points in the rest. For a given SpawnInfo, cells are drawn without replacement,
 * so each cell is used once before the list refills. A null SpawnInfo just picks any cell.
 */
using System.Collections.Generic;
using System.Linq;
using Environment.Data;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;

[SpawnName("WorldBound", "맵의 내부의 격자무늬에서 적 소환")]
public class WorldBoundSpawnZoneComponent : SpawnZoneComponent
{
    [SerializeField] private Vector2 spawnRange = new(26f, 26f);
    [SerializeField] private Vector2 boundSize = Vector2.one;

    [SerializeField] private List<Bound> bounds;
    [SerializeField] private List<Bound> excludeSpawnBounds;

    private readonly Dictionary<SpawnInfo, List<Bound>> _spawnInfoDictionary = new();

    private void OnDrawGizmosSelected()
    {
        if (bounds == null) return;
        foreach (var bound in bounds)
        {
            bound.DrawGizmos(Color.blue, transform.localScale);
        }

        if (excludeSpawnBounds == null) return;
        foreach (var bound in excludeSpawnBounds)
        {
            bound.DrawGizmos(Color.red);
        }
    }

    [ContextMenu("GenerateBounds")]
    public override void OnCreate()
    {
        base.OnCreate();
        // Without exclude bounds, the existing list is left untouched.
        if (excludeSpawnBounds == null) return;

        bounds?.Clear();
        bounds = new List<Bound>();

        var yCount = (int)(spawnRange.y / boundSize.y);
        var xCount = (int)(spawnRange.x / boundSize.x);

        // Starts at the center of the lower-left cell: with the defaults of 26 and 1 this is the
        // position plus (-12.5, -12.5).
        var pos = (Vector2)transform.position 
                  - new Vector2(spawnRange.x / 2, spawnRange.y / 2) 
                  + boundSize * 0.5f;

        for (var i = 0; i < xCount; i++)
        {
            for (var j = 0; j < yCount; j++)
            {
                // The inner index j moves along x and the outer index i moves along y, giving up
                // to 26 × 26 = 676 cells with the defaults.
                var resultPos = pos + new Vector2(j * boundSize.x, i * boundSize.y);
                var bound = new Bound();
                bound.InitializeByCenterSize(resultPos, boundSize);

                if (!IsContainBound(bound))
                {
                    bounds.Add(bound);
                }
            }
        }
    }

    private bool IsContainBound(Bound bound)
    {
        return excludeSpawnBounds.Any(excludeSpawnBound => excludeSpawnBound.Contains(bound));
    }

    public override Vector2 GetSpawnPos(SpawnInfo spawnInfo)
    {
        if (spawnInfo == null)
        {
            return GetRandomPosition();
        }
        
        if (!_spawnInfoDictionary.ContainsKey(spawnInfo))
        {
            // Each SpawnInfo gets its own copy of the cell list to draw from.
            _spawnInfoDictionary.Add(spawnInfo, new List<Bound>(bounds));
        }

        var filteredList = _spawnInfoDictionary[spawnInfo];
        var randomIndex = Random.Range(0, filteredList.Count);
        var randomPosition = filteredList[randomIndex].GetRandomPos() * transform.localScale;
        filteredList.RemoveAt(randomIndex);

        // The condition holds once the copy is empty, so the entry is dropped and the next call
        // starts from a full copy. With 3 cells, calls 1 to 3 use each cell once.
        if (bounds.Count - _spawnInfoDictionary[spawnInfo].Count >= bounds.Count)
        {
            _spawnInfoDictionary.Remove(spawnInfo);
        }

        return randomPosition;
    }

    private Vector3 GetRandomPosition()
    {
        return Bound.GetSameSizeRandomBound(bounds).GetRandomPos() * (Vector2)transform.localScale;
    }

    public Vector2 GetRandomSpawnPosition()
    {
        return GetRandomPosition();
    }
}
