/*
 * Spawns on a grid of cells covering spawnRange around the object and leaves out cells lying
 * inside any exclude bound. OnCreate rebuilds the grid and can also be run from the context menu.
 * GetSpawnPos draws cells without replacement for each SpawnInfo, so repeated spawns of one entry
 * land in distinct cells until its pool is used up and refilled.
 */
using System.Collections.Generic;
using Environment.Data;
using UnityEngine;
using ZLinq;

[SpawnName("EventBound","맵의 내부의 중앙이 아닌 위치 격자무늬에서 적 소환")]
public class EventBoundSpawnZoneComponent : SpawnZoneComponent
{
    [SerializeField] private Vector2 spawnRange = new Vector2(26, 26);
    [SerializeField] private Vector2 boundSize = Vector2.one;
    [SerializeField] private List<Bound> bounds;
    [SerializeField] private List<Bound> excludeSpawnBounds;
    private readonly Dictionary<SpawnInfo, List<Bound>> _spawnInfoDictionary = new Dictionary<SpawnInfo, List<Bound>>();
    
    private void OnDrawGizmosSelected()
    {
        if (bounds == null)
            return;

        foreach (Bound bound in bounds)
        {
            bound.DrawGizmos(Color.blue, transform.localScale);
        }

        if (excludeSpawnBounds == null)
            return;

        foreach (Bound bound in excludeSpawnBounds)
        {
            bound.DrawGizmos(Color.red);
        }
    }

    [ContextMenu("GenerateBounds")]
    public override void OnCreate()
    {
        base.OnCreate();
        // Without exclude bounds the grid is not rebuilt, and any serialized bounds are kept as
        // they are.
        if(excludeSpawnBounds == null)
            return;

        bounds?.Clear();
        bounds = new List<Bound>();
        
        // The default 26x26 range with 1x1 cells gives 26 rows and 26 columns; the int cast drops
        // any partial cell.
        int rows = (int)(spawnRange.y / boundSize.y);
        int cols = (int)(spawnRange.x / boundSize.x);
        
        // Offsets by half a cell so that the first cell centre lies just inside the range's
        // bottom-left corner.
        Vector2 spawnStartPosition = (Vector2)transform.position - new Vector2(spawnRange.x / 2, spawnRange.y / 2) + boundSize * 0.5f;

        for (int i = 0; i < rows; i++)
        {
            for (int j = 0; j < cols; j++)
            {
                Vector2 boundPosition = spawnStartPosition + new Vector2(j * boundSize.x, i * boundSize.y);
                Bound createdBound = new Bound();
                createdBound.InitializeByCenterSize(boundPosition, boundSize);

                if (!IsContainBound(createdBound))
                {
                    bounds.Add(createdBound);
                }
            }
        }
    }

    private bool IsContainBound(Bound bound)
    {
        return excludeSpawnBounds.AsValueEnumerable().Any(excludeSpawnBound => excludeSpawnBound.Contains(bound));
    }

    public override Vector2 GetSpawnPos(SpawnInfo spawnInfo)
    {
        // A null SpawnInfo skips the per-entry pool and picks a cell through
        // Bound.GetSameSizeRandomBound.
        if (spawnInfo == null)
            return GetRandomPosition();

        if (!_spawnInfoDictionary.ContainsKey(spawnInfo))
        {
            _spawnInfoDictionary.Add(spawnInfo, new List<Bound>(bounds));
        }

        List<Bound> spawnBounds = _spawnInfoDictionary[spawnInfo];

        int randomIndex = Random.Range(0, spawnBounds.Count);
        // Positions are scaled by localScale, the same scale applied when the blue gizmos are
        // drawn.
        Vector2 spawnPos = spawnBounds[randomIndex].GetRandomPos() * transform.localScale;
        
        spawnBounds.RemoveAt(randomIndex);

        // This is true only once the copy is empty, so the next call for this SpawnInfo refills it
        // from bounds.
        if (bounds.Count - _spawnInfoDictionary[spawnInfo].Count >= bounds.Count)
        {
            _spawnInfoDictionary.Remove(spawnInfo);
        }

        return spawnPos;
    }

    private Vector3 GetRandomPosition()
    {
        return Bound.GetSameSizeRandomBound(bounds).GetRandomPos() * transform.localScale;
    }

    public Vector2 GetRandomSpawnPosition()
    {
        return GetRandomPosition();
    }
}
