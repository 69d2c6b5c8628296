/*
 * Turns a SpawnInfo's SpawnType text into a point in one cell of a ring of border cells.
 * GenerateGrid fills gridBounds with those cells in a fixed order. GetSpawnPos picks a cell by
 * index, by index range or at random, and returns a random point in it offset by the object's
 * position. Random and ranged picks are cached per SpawnInfo until OnDayEnd clears the cache.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Environment.Data;
using ZLinq;
using JetBrains.Annotations;
using UnityEngine;
using Random = UnityEngine.Random;

[SpawnName("Grid", "그리드의 중앙에 정확히 스폰")]
[SpawnParameter("BoxIndex : 0 ~ 43", true)]
[SpawnParameter("(n~m으로 범위 지정 가능)", false)]
public class GridSpawnZoneComponent : SpawnZoneComponent
{
    [SerializeField] private Vector2 spawnRange = new(36, 36);
    [SerializeField] private Vector2Int gridCount = new(12, 12);
    [SerializeField] private float scale = 1f;

    [SerializeField] private ObjectBound[] boundPositionObjects;
    [SerializeField] private ObjectBound[] boundScaleObjects;

    [SerializeField] private List<Bound> gridBounds;

    private readonly Dictionary<SpawnInfo, int> _gridIndexDictionary = new();

    private async void Start()
    {
        // Subscribing has to wait until the DayCycleManager singleton exists. Until then no day
        // end is seen, and cached cells persist.
        await UniTask.WaitUntil(() => NetworkSingleton<DayCycleManager>.IsExist);
        NetworkSingleton<DayCycleManager>.Instance.OnDayEnd += OnDayEnd;
    }

    private void Update()
    {
        // Runs the alignment every frame, so the helper objects follow changes to position and
        // scale at runtime too.
        OnValidate();
    }

    private void OnValidate()
    {
        foreach (var obj in boundPositionObjects)
        {
            if (obj.transform == null) continue;

            var pos = (Vector2)transform.position + obj.offset * scale;
            obj.transform.transform.position = new Vector3(pos.x, pos.y, obj.transform.position.z);
        }

        foreach (var obj in boundScaleObjects)
        {
            if (obj.transform == null) continue;

            var scale = obj.offset * this.scale;
            obj.transform.localScale = new Vector3(scale.x, scale.y, obj.transform.localScale.z);
        }
    }

    private void OnDayEnd(int endDayValue)
    {
        _gridIndexDictionary.Clear();
    }

    public Vector2 GetSpawnPosition(int index)
    {
        return transform.position + (Vector3)gridBounds[index].GetRandomPos() * scale;
    }

    public override Vector2 GetSpawnPos(SpawnInfo spawnInfo)
    {
        // Tokens are split on spaces and empty ones are dropped, so "A  3" and "A 3" both yield
        // ["A", "3"]. Only the second token is read.
        var spawnValues = spawnInfo.SpawnType.Split(' ').AsValueEnumerable().Where(s => !string.IsNullOrEmpty(s)).ToArray();

        // With no index token, a random cell from the whole list is picked on first use and reused
        // for this SpawnInfo until the cache is cleared.
        if (spawnValues.Length < 2)
        {
            if (_gridIndexDictionary.TryGetValue(spawnInfo, out var gridIndex))
            {
                return transform.position + (Vector3)gridBounds[gridIndex].GetRandomPos() * scale;
            }

            var randomIndex = Random.Range(0, gridBounds.Count);
            _gridIndexDictionary.Add(spawnInfo, randomIndex);
            return transform.position + (Vector3)gridBounds[_gridIndexDictionary[spawnInfo]].GetRandomPos() * scale;
        }
        // A token such as 3~7 is parsed before the cache is checked, so malformed text throws even
        // when a cell is already cached.
        if (spawnValues[1].Contains('~'))
        {
            var range = spawnValues[1].Split('~');
            if (!int.TryParse(range[0], out var min)) throw new Exception("Invalid Grid Min SpawnRange");
            if (!int.TryParse(range[1], out var max)) throw new Exception("Invalid Grid Max SpawnRange");

            if (_gridIndexDictionary.TryGetValue(spawnInfo, out var gridIndex))
            {
                return transform.position + (Vector3)gridBounds[gridIndex].GetRandomPos() * scale;
            }

            // The integer Random.Range excludes max, so 3~7 picks one of cells 3 to 6.
            var randomIndex = Random.Range(min, max);
            _gridIndexDictionary.Add(spawnInfo, randomIndex);
            return transform.position + (Vector3)gridBounds[_gridIndexDictionary[spawnInfo]].GetRandomPos() * scale;
        }
        // A plain index must parse and lie within gridBounds. This path is not cached, and it
        // returns a fresh point in that cell on each call.
        if(!int.TryParse(spawnValues[1], out var resultIndex))
        {
            throw new Exception("Invalid SpawnType");
        }

        if (resultIndex < 0 || resultIndex >= gridBounds.Count)
        {
            throw new Exception("Invalid Grid Box Index");
        }

        return transform.position + (Vector3)gridBounds[resultIndex].GetRandomPos() * scale;
    }

    [ContextMenu(nameof(GenerateGrid))]
    private void GenerateGrid()
    {
        if (gridBounds == null)
        {
            return;
        }
        gridBounds.Clear();
        // With the defaults of 36 by 36 and 12 by 12, each cell is 3 by 3 units.
        var cellSize = new Vector2(spawnRange.x / gridCount.x, spawnRange.y / gridCount.y);
        // Cells are added around the ring: top row left to right, right column downward, bottom
        // row right to left, then left column upward. A 12 by 12 grid yields 12 + 11 + 11 + 10 =
        // 44 cells, indices 0 to 43.
        for (int x = 0; x < gridCount.x; x++)
        {
            AddBound(x, 0, cellSize);
        }
        for (int y = 1; y < gridCount.y; y++)
        {
            AddBound(gridCount.x - 1, y, cellSize);
        }
        for (int x = gridCount.x - 2; x >= 0; x--)
        {
            AddBound(x, gridCount.y - 1, cellSize);
        }
        for (int y = gridCount.y - 2; y > 0; y--)
        {
            AddBound(0, y, cellSize);
        }
    }

    private void AddBound(int x, int y, Vector2 cellSize)
    {
        if (!IsBorderCell(x, y)) return;

        var bound = new Bound();
        bound.InitializeByCenterSize(new Vector2(x * cellSize.x, -y * cellSize.y), cellSize);

        gridBounds.Add(bound);
    }

    private bool IsBorderCell(int x, int y)
    {
        return x == 0 || x == gridCount.x - 1 || y == 0 || y == gridCount.y - 1;
    }

}
