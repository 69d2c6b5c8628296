/*
 * Divides a map centered on the origin into a row-major array of cells, each with a center, a
 * padded size and a state, and tracks which cells are free. Editor validation clamps the settings,
 * derives the cell count and offset, and rebuilds or refreshes the array, after which exclusion
 * zones are reapplied. Runtime callers look cells up by world position, lock and reset them, and
 * draw random free ones; SetGridState moves an excluded cell only to Available and ResetGrid
 * leaves one alone. Selecting the object draws states, grid lines and zones as gizmos.
 */
using System.Collections.Generic;
using Mirror;
using R3;
using UnityEngine;
using ZLinq;

[SingletonLifeTime(LifeTime.Scene)]
public class GridSystem : MonoSingleton<GridSystem>
{
    [System.Serializable]
    public struct Grid
    {
        /// <summary>
        /// Equals the cell's index in gridArray when built by UpdateGrid, which SetGridState and
        /// ResetGrid rely on.
        /// </summary>
        public uint id;
        public Vector2 position;
        public GridState state;
        /// <summary>
        /// Cell size minus padding; Contains, GetRandomPosition and the gizmo use it, so padding
        /// leaves a margin between cells.
        /// </summary>
        public Vector2 actualSize;

        public Grid(uint id, Vector2 position, Vector2 size, Vector2 padding)
        {
            this.id = id;
            this.position = position;
            this.actualSize = size - padding;
            this.state = GridState.Available;
        }

        /// <summary>
        /// Edges are inclusive, so a point on the shared border of two adjacent unpadded cells is
        /// inside both.
        /// </summary>
        public bool Contains(Vector2 point)
        {
            Vector2 halfSize = actualSize * 0.5f;
            return point.x >= position.x - halfSize.x &&
                   point.x <= position.x + halfSize.x &&
                   point.y >= position.y - halfSize.y &&
                   point.y <= position.y + halfSize.y;
        }

        /// <summary>
        /// Uniform point within the padded area, e.g. center (0.5, 0.5) with size 0.9 gives x and y
        /// in [0.05, 0.95].
        /// </summary>
        public Vector2 GetRandomPosition()
        {
            Vector2 halfSize = actualSize * 0.5f;
            return position + new Vector2(
                Random.Range(-halfSize.x, halfSize.x),
                Random.Range(-halfSize.y, halfSize.y)
            );
        }
    }

    [System.Serializable]
    public class ExclusionZone
    {
        public Rect rect;
        public string name;
        public bool isEnabled = true;

        public ExclusionZone(Rect rect, string name = "New Exclusion Zone")
        {
            this.rect = rect;
            this.name = name;
        }
    }

    public enum GridState
    {
        Available,
        Locked,
        Excluded
    }

    [Header("Grid Settings")]
    [SerializeField] private Vector2 mapSize = new Vector2(10f, 10f);
    [SerializeField] private Vector2 cellSize = new Vector2(1f, 1f);
    [SerializeField] private Vector2 padding = new Vector2(0.1f, 0.1f);

    [Header("Visualization")]
    [SerializeField] private Color availableColor = new Color(0f, 1f, 0f, 0.3f);
    [SerializeField] private Color lockedColor = new Color(1f, 0f, 0f, 0.3f);
    [SerializeField] private Color excludedColor = new Color(0.5f, 0.5f, 0.5f, 0.3f);
    [SerializeField] private bool showGridLines = true;

    [Header("Exclusion Zones")]
    [SerializeField] private List<ExclusionZone> exclusionZones = new List<ExclusionZone>();

    /// <summary>
    /// Row-major cells: index = x + y * column count.
    /// </summary>
    public Grid[] gridArray;
    public Vector2 MapSize => mapSize;
    public Vector2 CellSize => cellSize;
    public IReadOnlyList<ExclusionZone> ExclusionZones => exclusionZones;

    /// <summary>
    /// Derived column and row counts, kept as floats; array sizing and indexing truncate them to
    /// int.
    /// </summary>
    [SerializeField, HideInInspector] private Vector2 gridSize;
    /// <summary>
    /// World center of cell (0, 0): half the map back from the origin plus half a cell, e.g. (-4.5,
    /// -4.5) for a 10 by 10 map of 1-unit cells.
    /// </summary>
    [SerializeField, HideInInspector] private Vector2 offset;

    /// <summary>
    /// Editor changes that keep the cell count only refresh positions, padded sizes and exclusions, so Locked
    /// states survive; a count change rebuilds the whole array.
    /// </summary>
    private void OnValidate()
    {
        try
        {
            ValidateGridSize();
            UpdateGridDimensions();

            if (gridArray == null || gridArray.Length != (int)gridSize.x * (int)gridSize.y)
            {
                UpdateGrid();
            }
            else
            {
                for (int i = 0; i < gridArray.Length; i++)
                {
                    var grid = gridArray[i];
                    grid.position = new Vector2(i % (int)gridSize.x * cellSize.x, i / (int)gridSize.x * cellSize.y) + offset;
                    grid.actualSize = cellSize - padding;
                    gridArray[i] = grid;
                }
                UpdateExclusions();
            }
        }
        catch (System.Exception e) { Debug.LogException(e, this); }
    }

    private void ValidateGridSize()
    {
        // Clamps keep the map at least 1 and cells at least 0.1 on each axis, so the divisions
        // below never divide by zero.
        mapSize.x = Mathf.Max(1f, mapSize.x);
        mapSize.y = Mathf.Max(1f, mapSize.y);
        cellSize.x = Mathf.Max(0.1f, cellSize.x);
        cellSize.y = Mathf.Max(0.1f, cellSize.y);
    }

    private void UpdateGridDimensions()
    {
        // For a 10 map with 3-unit cells this gives 3.33, which becomes 3 whole cells wherever it
        // is cast to int.
        gridSize = new Vector2(
            mapSize.x / cellSize.x,
            mapSize.y / cellSize.y
        );

        offset = new Vector2(
            -mapSize.x / 2f,
            -mapSize.y / 2f
        ) + new Vector2(cellSize.x / 2f, cellSize.y / 2f);
    }

    private void UpdateGrid()
    {
        // Rebuilding resets every cell to Available, losing Locked states.
        gridArray = new Grid[(int)gridSize.x * (int)gridSize.y];

        for (int y = 0; y < (int)gridSize.y; y++)
        {
            for (int x = 0; x < (int)gridSize.x; x++)
            {
                int index = GetIndex(x, y);
                Vector2 position = new Vector2(x * cellSize.x, y * cellSize.y) + offset;
                gridArray[index] = new Grid((uint)index, position, cellSize, padding);
            }
        }

        UpdateExclusions();
    }

    private void UpdateExclusions()
    {
        // Excluded marks are cleared first so a removed, disabled or moved zone stops excluding
        // cells; Locked cells are left as they are.
        for (int i = 0; i < gridArray.Length; i++)
        {
            if (gridArray[i].state == GridState.Excluded)
            {
                gridArray[i].state = GridState.Available;
            }
        }

        // A cell is excluded when its center lies in an enabled zone's rect, even if only part of
        // the cell overlaps; a zone can also turn a Locked cell Excluded.
        foreach (var zone in exclusionZones.AsValueEnumerable().Where(z => z.isEnabled))
        {
            for (int i = 0; i < gridArray.Length; i++)
            {
                if (zone.rect.Contains(gridArray[i].position))
                {
                    gridArray[i].state = GridState.Excluded;
                }
            }
        }
    }

    public void AddExclusionZone(Rect rect, string zoneName = null)
    {
        if (zoneName == null)
        {
            // The default name counts the new zone, e.g. with two zones already present it becomes
            // Exclusion Zone 3.
            zoneName = $"Exclusion Zone {exclusionZones.Count + 1}";
        }

        exclusionZones.Add(new ExclusionZone(rect, zoneName));
        UpdateExclusions();
    }

    public void RemoveExclusionZone(int index)
    {
        if (index < 0 || index >= exclusionZones.Count) return;

        exclusionZones.RemoveAt(index);
        UpdateExclusions();
    }

    public void UpdateExclusionZone(int index, Rect newRect)
    {
        if (index < 0 || index >= exclusionZones.Count) return;

        // Zones are reference types, so setting rect on the list element changes the stored zone.
        exclusionZones[index].rect = newRect;
        UpdateExclusions();
    }

    private int GetIndex(int x, int y)
    {
        // Row-major: (3, 2) in a 10-column grid is 3 + 2 * 10 = 23; coordinates outside the grid
        // throw.
        if (x < 0 || x >= gridSize.x || y < 0 || y >= gridSize.y)
            throw new System.ArgumentOutOfRangeException($"Invalid grid coordinates: ({x}, {y})");
        return x + (y * (int)gridSize.x);
    }

    public bool TryGetGridAtPosition(Vector2 worldPosition, out Grid grid)
    {
        grid = default;
        Vector2 localPos = worldPosition - offset + cellSize * 0.5f;

        // Shifting by offset less half a cell puts cell edges on whole multiples, so flooring picks
        // the containing cell: with 1 cells on a 10 map, 0.2 and 0.6 both map to x 5.
        int x = Mathf.FloorToInt(localPos.x / cellSize.x);
        int y = Mathf.FloorToInt(localPos.y / cellSize.y);

        // Points off the map return false with grid left at default.
        if (x < 0 || x >= gridSize.x || y < 0 || y >= gridSize.y)
            return false;

        // A copy of the struct is returned, so changing its state has no effect on the array; use
        // SetGridState.
        grid = gridArray[GetIndex(x, y)];
        return true;
    }

    public void SetGridState(Grid grid, GridState state)
    {
        SetGridState(grid.id, state);
    }

    public void SetGridState(uint id, GridState state)
    {
        if (id >= gridArray.Length)
            throw new System.ArgumentOutOfRangeException(nameof(id), "Invalid grid ID");

        // An Excluded cell changes only when set to Available; any other cell takes the new state,
        // including Excluded.
        if (gridArray[id].state != GridState.Excluded || state == GridState.Available)
        {
            gridArray[id].state = state;
        }
    }

    public Grid GetRandomAvailableGrid()
    {
        // Span sized for every cell, filled with Available cells first and, only if there are
        // none, with Locked ones.
        System.Span<Grid> availableGrids = stackalloc Grid[gridArray.Length];
        int count = 0;

        for (int i = 0; i < gridArray.Length; i++)
        {
            if (gridArray[i].state == GridState.Available)
            {
                availableGrids[count] = gridArray[i];
                count++;
            }
        }

        if (count > 0)
        {
            // Random.Range with int bounds excludes the maximum, so any of the count entries can
            // be picked.
            return availableGrids[Random.Range(0, count)];
        }

        for (int i = 0; i < gridArray.Length; i++)
        {
            if (gridArray[i].state == GridState.Locked)
            {
                availableGrids[count] = gridArray[i];
                count++;
            }
        }
        // Excluded cells are never returned; with none Available or Locked this throws.
        if (count == 0)
            throw new System.InvalidOperationException("No available grids found");

        return availableGrids[Random.Range(0, count)];
    }

    public void ResetGrid(uint id)
    {
        if (id >= gridArray.Length)
            throw new System.ArgumentOutOfRangeException(nameof(id), "Invalid grid ID");

        // Excluded cells stay excluded; any other state becomes Available.
        if (gridArray[id].state != GridState.Excluded)
            gridArray[id].state = GridState.Available;
    }

    private void OnDrawGizmosSelected()
    {
        if (gridArray == null) return;

        foreach (var grid in gridArray)
        {
            Color stateColor = grid.state switch
            {
                GridState.Available => availableColor,
                GridState.Locked => lockedColor,
                GridState.Excluded => excludedColor,
                _ => Color.white
            };

            // Two cubes per cell: a faint full-size one and a stronger one at the padded size, so
            // padding shows as a lighter rim.
            Gizmos.color = new Color(stateColor.r, stateColor.g, stateColor.b, stateColor.a * 0.3f);
            Gizmos.DrawCube(grid.position, cellSize);

            Gizmos.color = stateColor;
            Gizmos.DrawCube(grid.position, grid.actualSize);
        }

        if (showGridLines)
        {
            Gizmos.color = new Color(0.5f, 0.5f, 0.5f, 0.2f);

            // Lines start at the map's left and bottom edges and step by one cell, so they line up
            // with cell borders.
            for (float x = -mapSize.x / 2f; x <= mapSize.x / 2f; x += cellSize.x)
            {
                Gizmos.DrawLine(
                    new Vector3(x, -mapSize.y / 2f, 0),
                    new Vector3(x, mapSize.y / 2f, 0)
                );
            }

            for (float y = -mapSize.y / 2f; y <= mapSize.y / 2f; y += cellSize.y)
            {
                Gizmos.DrawLine(
                    new Vector3(-mapSize.x / 2f, y, 0),
                    new Vector3(mapSize.x / 2f, y, 0)
                );
            }
        }

        foreach (var zone in exclusionZones.AsValueEnumerable().Where(z => z.isEnabled))
        {
            Gizmos.color = new Color(1f, 0f, 0f, 0.2f);

            Vector3 center = new Vector3(zone.rect.center.x, zone.rect.center.y, 0);
            Vector3 size = new Vector3(zone.rect.size.x, zone.rect.size.y, 0.1f);

            Gizmos.DrawCube(center, size);

            Gizmos.color = new Color(1f, 0f, 0f, 0.8f);
            Gizmos.DrawWireCube(center, size);
        }
    }
}
