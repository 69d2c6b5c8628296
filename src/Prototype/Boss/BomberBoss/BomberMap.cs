/*
 * Builds and runs a grid of map elements for the bomber boss fight, and keeps clients in step
 * through ClientRpc calls. RpcGenerateInitialMap reads one layer of the fixed preset table and
 * takes pooled pillars for the cell kinds that have them. It then places each pillar at a world
 * position centred on this transform; later calls fill empty cells with flame floors. Other code
 * queries the grid through coordinate conversion, occupancy and random-position helpers. It also
 * writes pending attacks into DamageEventMap, which GetDamagingPositions reads back and
 * ClearDamagingPositions resets. CleanupExistingElements returns grid objects to the pool, and
 * runs on despawn, on groggy and before each regeneration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using CyvaVan.Util;
using Mirror;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Pool;

namespace Prototype.Boss.BomberBoss
{
    /// <summary>
    /// All grid state lives on this instance. It stays empty until RpcGenerateInitialMap runs, and
    /// OnDespawned clears it again.
    /// </summary>
    public class BomberMap : NetworkBehaviour, IPoolDespawn
    {
        [SerializeField]
        private BomberPillar pillarPrefab;

        [SerializeField]
        private DestructibleBomberPillar destructiblePillarPrefab;

        [SerializeField]
        private BomberFlameFloor flameFloorPrefab;
        
        /// <summary>
        /// Cell kinds stored in _mapPreset. In RpcGenerateInitialMap only NWal and DWal produce
        /// grid elements, and every other value leaves the cell null. GetPositionsByCellType can
        /// still report where any kind sits in the current preset.
        /// </summary>
        public enum C
        {
            Emty,
            NWal,
            DWal,
            BomP,
            BigB,
        }

        /// <summary>
        /// World size of one cell on each axis. GetWorldPosition multiplies by it and
        /// GetMapPosition divides by it, so the two conversions stay inverse to each other.
        /// </summary>
        [SerializeField]
        public Vector2 pillarSize = new (1, 1);

        /// <summary>
        /// Passed to Show when a flame floor is first placed, and to Reshow when an existing flame
        /// is hit again.
        /// </summary>
        [SerializeField]
        private float flameDuration = 1.5f;

        [SerializeField]
        public float flameTickDamageMultiplier = 0.1f;

        /// <summary>
        /// 중심 한 칸을 비워 플레이어 스폰 위치를 보장하기 위해 홀수를 보장한다.
        /// </summary>
        [SerializeField]
        private Vector2Int mazeSize = new Vector2Int(11, 11);

        private int _randomSeed;

        /// <summary>
        /// Resolved through an explicit GameObject cast when SpawnDestructiblePillarEffect creates
        /// the break effect.
        /// </summary>
        private readonly LazyAddressable<GameObject> _bomberDestructiblePillarBreakEffect
            = new ("BomberDestructiblePillarBreakEffect");

        #region 맵 정보
        // [x, y]
        private readonly C[,,] _mapPreset =
        {
            { // 0
                { C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty },
                { C.Emty, C.BigB, C.BigB, C.BigB, C.BigB, C.BigB, C.BigB, C.BigB, C.Emty, C.BigB, C.Emty },
                { C.Emty, C.BigB, C.NWal, C.BigB, C.BigB, C.BigB, C.NWal, C.Emty, C.DWal, C.Emty, C.Emty },
                { C.Emty, C.BigB, C.BigB, C.BigB, C.NWal, C.BigB, C.BigB, C.BigB, C.Emty, C.BigB, C.Emty },
                { C.Emty, C.Emty, C.DWal, C.Emty, C.NWal, C.BigB, C.NWal, C.BigB, C.Emty, C.NWal, C.Emty },
                { C.Emty, C.BigB, C.Emty, C.BigB, C.BigB, C.BigB, C.BigB, C.BigB, C.Emty, C.BigB, C.Emty },
                { C.Emty, C.NWal, C.Emty, C.BigB, C.NWal, C.BigB, C.NWal, C.Emty, C.DWal, C.Emty, C.Emty },
                { C.Emty, C.BigB, C.Emty, C.BigB, C.BigB, C.BigB, C.NWal, C.BigB, C.Emty, C.BigB, C.Emty },
                { C.Emty, C.Emty, C.DWal, C.Emty, C.NWal, C.BigB, C.BigB, C.BigB, C.NWal, C.BigB, C.Emty },
                { C.Emty, C.BigB, C.Emty, C.BigB, C.BigB, C.BigB, C.BigB, C.BigB, C.BigB, C.BigB, C.Emty },
                { C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty }
            },
            { // 1
                { C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty },
                { C.Emty, C.BomP, C.Emty, C.Emty, C.Emty, C.DWal, C.Emty, C.Emty, C.Emty, C.DWal, C.Emty },
                { C.Emty, C.Emty, C.NWal, C.BigB, C.Emty, C.BigB, C.NWal, C.BigB, C.Emty, C.BigB, C.Emty },
                { C.Emty, C.Emty, C.BomP, C.BigB, C.NWal, C.BigB, C.BigB, C.BigB, C.Emty, C.BigB, C.Emty },
                { C.Emty, C.DWal, C.Emty, C.Emty, C.NWal, C.BigB, C.NWal, C.BigB, C.BomP, C.NWal, C.Emty },
                { C.Emty, C.Emty, C.BomP, C.BigB, C.BigB, C.BigB, C.BigB, C.BigB, C.BomP, C.Emty, C.Emty },
                { C.Emty, C.NWal, C.BomP, C.BigB, C.NWal, C.BigB, C.NWal, C.Emty, C.Emty, C.DWal, C.Emty },
                { C.Emty, C.BigB, C.Emty, C.BigB, C.BigB, C.BigB, C.NWal, C.BigB, C.BomP, C.Emty, C.Emty },
                { C.Emty, C.BigB, C.Emty, C.BigB, C.NWal, C.BigB, C.Emty, C.BigB, C.NWal, C.Emty, C.Emty },
                { C.Emty, C.Emty, C.DWal, C.Emty, C.Emty, C.DWal, C.Emty, C.Emty, C.Emty, C.BomP, C.Emty },
                { C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty }
            },
            { // 2
                { C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty },
                { C.Emty, C.BomP, C.Emty, C.Emty, C.Emty, C.DWal, C.Emty, C.Emty, C.DWal, C.Emty, C.Emty },
                { C.Emty, C.Emty, C.NWal, C.BomP, C.Emty, C.BigB, C.NWal, C.Emty, C.Emty, C.BigB, C.Emty },
                { C.Emty, C.Emty, C.BomP, C.BomP, C.NWal, C.Emty, C.Emty, C.DWal, C.Emty, C.Emty, C.Emty },
                { C.Emty, C.DWal, C.Emty, C.Emty, C.NWal, C.BigB, C.NWal, C.Emty, C.BomP, C.NWal, C.Emty },
                { C.Emty, C.Emty, C.BomP, C.Emty, C.BigB, C.BigB, C.BigB, C.Emty, C.BomP, C.Emty, C.Emty },
                { C.Emty, C.NWal, C.BomP, C.Emty, C.NWal, C.BigB, C.NWal, C.Emty, C.Emty, C.DWal, C.Emty },
                { C.Emty, C.Emty, C.Emty, C.DWal, C.Emty, C.Emty, C.NWal, C.BomP, C.BomP, C.Emty, C.Emty },
                { C.Emty, C.BigB, C.Emty, C.Emty, C.NWal, C.BigB, C.Emty, C.BomP, C.NWal, C.Emty, C.Emty },
                { C.Emty, C.Emty, C.DWal, C.Emty, C.Emty, C.DWal, C.Emty, C.Emty, C.Emty, C.BomP, C.Emty },
                { C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty }
            },
            { // 3
                { C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty },
                { C.Emty, C.DWal, C.Emty, C.Emty, C.Emty, C.Emty, C.BomP, C.Emty, C.DWal, C.Emty, C.Emty },
                { C.Emty, C.Emty, C.NWal, C.BomP, C.Emty, C.BigB, C.NWal, C.Emty, C.Emty, C.BigB, C.Emty },
                { C.Emty, C.Emty, C.BomP, C.BomP, C.NWal, C.Emty, C.Emty, C.DWal, C.Emty, C.Emty, C.Emty },
                { C.Emty, C.DWal, C.Emty, C.Emty, C.NWal, C.BigB, C.NWal, C.Emty, C.BomP, C.NWal, C.Emty },
                { C.Emty, C.Emty, C.BomP, C.Emty, C.BigB, C.BigB, C.BigB, C.Emty, C.BomP, C.Emty, C.Emty },
                { C.Emty, C.NWal, C.BomP, C.Emty, C.NWal, C.BigB, C.NWal, C.Emty, C.Emty, C.DWal, C.Emty },
                { C.Emty, C.Emty, C.Emty, C.DWal, C.Emty, C.Emty, C.NWal, C.BomP, C.BomP, C.Emty, C.Emty },
                { C.Emty, C.BigB, C.Emty, C.Emty, C.NWal, C.BigB, C.Emty, C.BomP, C.NWal, C.Emty, C.Emty },
                { C.Emty, C.Emty, C.DWal, C.Emty, C.Emty, C.Emty, C.DWal, C.Emty, C.Emty, C.Emty, C.Emty },
                { C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty, C.Emty }
            },
        };
        #endregion
        
        /// <summary>
        /// NewDestructiblePillar adds to this list, RemoveElementAtPosition removes from it and
        /// cleanup empties it. Its Count is the value reported through OnPillarCountChanged and the
        /// source for GetRandomDestructiblePillarPosition.
        /// </summary>
        private readonly List<BomberPillar> _destructiblePillars = new ();

        /// <summary>
        /// 소프트 블록 좌표(파괴되어도 유지된다).
        /// </summary>
        private readonly List<Vector2Int> _destructibleWallSpawnCandidates = new ();
        
        private readonly Dictionary<Vector2Int, GameObject> _flameGameObjects = new();
        
        private readonly Dictionary<Vector2Int, CancellationTokenSource> _flameCancelTokens = new ();
        
        /// <summary>
        /// Raised on clients by OnGroggy, after the grid has been emptied.
        /// </summary>
        public UnityEvent OnBossGroggy { get; } = new ();

        public UnityEvent OnBossGroggyEnd { get; } = new ();
        
        /// <summary>
        /// Raised by RpcClearMap after the inner cells have been emptied.
        /// </summary>
        public UnityEvent OnClear { get; } = new ();
        
        /// <summary>
        /// Raised at the end of generation, once every element has been initialized and positioned.
        /// </summary>
        public UnityEvent OnGenerate { get; } = new ();
        
        /// <summary>
        /// Receives the current destructible pillar count. It fires on each pillar creation, on
        /// each removal of a BomberPillar through RemoveElementAtPosition, and after cleanup, when
        /// the count is 0.
        /// </summary>
        public event Action<int> OnPillarCountChanged;
        
        // 격자 차원
        private Vector2Int GridSize => new (_mapElements.GetLength(0), _mapElements.GetLength(1));

        /// <summary>
        /// Null until the first RpcGenerateInitialMap. CleanupExistingElements checks for null,
        /// while GridSize and the query methods read the array's dimensions directly.
        /// </summary>
        private IBomberMapElement[,] _mapElements;

        private BomberBoss _boss;

        /// <summary>
        /// Preset layer used by the last generation, and also read by GetPositionsByCellType.
        /// </summary>
        private int _currentPresetIndex;

        /// <summary>
        /// One slot per grid cell, recreated empty on each generation. Each slot holds the latest
        /// AttackEvent written by DamageElementAtPosition, so a second write to a cell replaces the
        /// first until ClearDamagingPositions runs.
        /// </summary>
        public AttackEvent[,] DamageEventMap { get; private set; }

        public int DestructiblePillarCount => _destructiblePillars.Count;

        /// <summary>
        /// Reads through _boss, so SetBoss must have been called first.
        /// </summary>
        public LivingEntity BomberEntity => _boss.CurrentEntity;

        public void SetBoss(BomberBoss boss)
        {
            _boss = boss;
        }

        /// <summary>
        /// Each read takes a new pooled pillar parented under this transform, so reading the
        /// property twice produces two objects.
        /// </summary>
        private BomberPillar NewPillar
        {
            get
            {
                var pillar = PoolManager.Get<BomberPillar>(pillarPrefab, transform);
                pillar.gameObject.SetActive(true);
                return pillar;
            }
        }

        /// <summary>
        /// Besides taking a pooled object, each read registers the pillar in _destructiblePillars
        /// and raises the count event. It must therefore be read only for a cell that actually
        /// receives the pillar.
        /// </summary>
        private BomberPillar NewDestructiblePillar
        {
            get
            {
                var pillar = PoolManager.Get<DestructibleBomberPillar>(destructiblePillarPrefab, transform);
                pillar.gameObject.SetActive(true);
                _destructiblePillars.Add(pillar);
                OnPillarCountChanged?.Invoke(DestructiblePillarCount);
                return pillar;
            }
        }

        /// <summary>
        /// Reads the preset table, not the live grid, so cells whose pillars were broken are still
        /// reported. The scan goes x first, then y. For DWal in preset 0 it yields (2,8) and then
        /// (4,2).
        /// </summary>
        public IEnumerable<Vector2Int> GetPositionsByCellType(C cellType)
        {
            for (var x = 0; x < _mapElements.GetLength(0); x++)
            {
                for (var y = 0; y < _mapElements.GetLength(1); y++)
                {
                    if (cellType == _mapPreset[_currentPresetIndex, x, y])
                    {
                        yield return new Vector2Int(x, y);
                    }
                }
            }
        }

        /// <summary>
        /// With the prefabs inactive, NewPillar and NewDestructiblePillar activate each pooled copy
        /// explicitly.
        /// </summary>
        private void Awake()
        {
            destructiblePillarPrefab.gameObject.SetActive(false);
            pillarPrefab.gameObject.SetActive(false);
        }

        /// <summary>
        /// The index selects one of the four preset layers, and the seed is stored for this map.
        /// The steps run in this order: release old objects, reset the size, allocate new arrays,
        /// fill them, position the elements and notify listeners.
        /// </summary>
        [ClientRpc]
        public void RpcGenerateInitialMap(int index, int seed)
        {
            // Cleanup walks the old _mapElements, so it has to run before the array is replaced
            // below.
            CleanupExistingElements();
            _destructibleWallSpawnCandidates.Clear();
            _randomSeed = seed;
            _currentPresetIndex = index;
            // An even size is raised by one, so a 10 by 11 setting becomes 11 by 11.
            if (mazeSize.x % 2 == 0) mazeSize.x++;
            if (mazeSize.y % 2 == 0) mazeSize.y++;
            _mapElements = new IBomberMapElement[mazeSize.x, mazeSize.y];
            DamageEventMap = new AttackEvent[mazeSize.x, mazeSize.y];
            for (var x = 0; x < mazeSize.x; x++)
            {
                for (var y = 0; y < mazeSize.y; y++)
                {
                    // An NWal cell gets a solid pillar and a DWal cell gets a destructible one,
                    // which is also counted. Every other kind leaves the cell null.
                    _mapElements[x, y] = _mapPreset[index, x, y] switch
                        {
                            C.NWal => NewPillar,
                            C.DWal => NewDestructiblePillar,
                            _ => null
                        };

                    // The coordinates recorded here are kept after the pillar breaks. Only a new
                    // generation or RpcClearMap empties the list.
                    if (_mapElements[x, y] is DestructibleBomberPillar)
                    {
                        _destructibleWallSpawnCandidates.Add(new Vector2Int(x, y));
                    }
                }
            }
            
            // Elements are positioned only after the whole grid is filled, and each one receives
            // this map through Initialize.
            InitializeElements();
            
            OnGenerate.Invoke();
        }

        /// <summary>
        /// 게임 진행 중: 블록·화염·좌표만 정리한다.
        /// 풀/오브젝트 파괴는 오프라인 씬 unload에서 수행한다.
        /// </summary>
        public void OnDespawned()
        {
            // Pooled grid objects are released, and the boss reference is dropped so occupancy and
            // validity checks stop testing the boss cell.
            CleanupExistingElements();
            _boss = null;
        }

        /// <summary>
        /// The array is kept with its dimensions, and only its contents are released and nulled.
        /// DamageEventMap and the spawn candidate list are left as they are.
        /// </summary>
        private void CleanupExistingElements()
        {
            if (_mapElements == null) return;
            
            for (var x = 0; x < _mapElements.GetLength(0); x++)
            {
                for (var y = 0; y < _mapElements.GetLength(1); y++)
                {
                    // Pillars and flame floors go back to the pool. An element that is not a
                    // MonoBehaviour is only dropped from its cell.
                    if (_mapElements[x, y] is MonoBehaviour mb)
                    {
                        PoolManager.Release(mb);
                    }

                    _mapElements[x, y] = null;
                }
            }
            
            _destructiblePillars.Clear();
            OnPillarCountChanged?.Invoke(DestructiblePillarCount);

            foreach (var flameFloor in _flameGameObjects)
            {
                PoolManager.Release(flameFloor.Value);
            }
            _flameGameObjects.Clear();
        }

        private void InitializeElements()
        {
            for (var x = 0; x < _mapElements.GetLength(0); x++)
            {
                for (var y = 0; y < _mapElements.GetLength(1); y++)
                {
                    var element = _mapElements[x, y];
                    if (element == null) continue;
                    element.Initialize(this);
                    if (element is MonoBehaviour monoBehaviour)
                    {
                        // Assigning a Vector2 to the Vector3 position sets z to 0.
                        monoBehaviour.transform.position = GetWorldPosition(new Vector2Int(x, y));
                    }
                }
            }
        }

        /// <summary>
        /// Cell indices are not range-checked. With 11 by 11 cells, pillarSize (1,1) and the map at
        /// the origin, cell (5,5) maps to (0,0) and cell (0,10) maps to (-5,5).
        /// </summary>
        public Vector2 GetWorldPosition(Vector2Int position)
        {
            // 그리드 중심 인덱스(예: 11칸 → 5)를 원점(맵 Transform)에 두어 스폰/elementSize와 정합을 맞춘다.
            float x = (position.x - (GridSize.x - 1) / 2.0f) * pillarSize.x;
            float y = (position.y - (GridSize.y - 1) / 2.0f) * pillarSize.y;
            return new Vector2(x, y) + (Vector2)transform.position;
        }

        /// <summary>
        /// Rounds to the nearest cell and clamps the result into the inner ring, from 1 to GridSize
        /// minus 2. For example, a local point (-5.4, 0.3) gives x = round(-0.4) = 0, clamped to 1,
        /// and y = round(5.3) = 5, so the result is (1,5). An exact .5 rounds to the even index.
        /// </summary>
        public Vector2Int GetMapPosition(Vector2 transformPosition)
        {
            Vector2 localPos = transformPosition - (Vector2)transform.position;
            int x = Mathf.RoundToInt((localPos.x / pillarSize.x) + (GridSize.x - 1) / 2.0f);
            int y = Mathf.RoundToInt((localPos.y / pillarSize.y) + (GridSize.y - 1) / 2.0f);
            // 그리드 범위를 벗어나면 가장 가까운 유효 셀로 고정 (총 용 레이 등)
            x = Mathf.Clamp(x, 1, GridSize.x - 2);
            y = Mathf.Clamp(y, 1, GridSize.y - 2);
            return new Vector2Int(x, y);
        }

        public Vector2Int GetRandomDestructiblePillarPosition()
        {
            // Requires DestructiblePillarCount to be above zero. Random.Range with integer
            // arguments excludes its upper bound, so every pillar can be picked.
            return _destructiblePillars[UnityEngine.Random.Range(0, _destructiblePillars.Count)].CurrentMapPosition;
        }

        /// <summary>
        /// 격자 중 조건에 맞는 좌표를 무작위로 하나 고른다. (조건 없으면 내부 링 안의 임의 좌표)
        /// </summary>
        public Vector2Int? GetRandomMapPosition(Func<Vector2Int, IBomberMapElement, bool> predicate = null)
        {
            // Upper limits of the inner ring. For an 11 by 11 grid, x and y both run from 1 to 9,
            // so border cells are never returned.
            var iterMaxX = _mapElements.GetLength(0) - 2;
            var iterMaxY = _mapElements.GetLength(1) - 2;
            
            // Without a predicate the result is never null. It is uniform over the inner ring and
            // may land on a pillar or on the boss.
            if (predicate == null)
            {
                var x = UnityEngine.Random.Range(1, iterMaxX + 1);
                var y = UnityEngine.Random.Range(1, iterMaxY + 1);
                return new Vector2Int(x, y);
            }

            // The pooled list is released on both return paths.
            var candidates = ListPool<Vector2Int>.Get();
            for (var x = 1; x <= iterMaxX; x++)
            {
                for (var y = 1; y <= iterMaxY; y++)
                {
                    var pos = new Vector2Int(x, y);
                    var element = _mapElements[x, y];
                    if (predicate(pos, element))
                    {
                        candidates.Add(pos);
                    }
                }
            }

            // Null is returned only when no inner cell satisfies the predicate.
            if (candidates.Count == 0)
            {
                ListPool<Vector2Int>.Release(candidates);
                return null;
            }

            var index = UnityEngine.Random.Range(0, candidates.Count);
            var result = candidates[index];
            ListPool<Vector2Int>.Release(candidates);
            return result;
        }

        public IBomberMapElement GetElementAtPosition(Vector2Int targetPosition)
        {
            // A position outside the grid returns null, the same as an empty cell.
            if (targetPosition.x < 0 || targetPosition.x >= _mapElements.GetLength(0) ||
                targetPosition.y < 0 || targetPosition.y >= _mapElements.GetLength(1))
            {
                return null;
            }

            return _mapElements[targetPosition.x, targetPosition.y];
        }

        public bool IsPillarAt(Vector2Int position)
        {
            // NewDestructiblePillar stores a DestructibleBomberPillar as a BomberPillar. This
            // check is therefore true for both solid and destructible pillars, but not for flame
            // floors.
            return GetElementAtPosition(position) is BomberPillar;
        }

        public static bool IsPillarElement(IBomberMapElement element)
        {
            return element is BomberPillar;
        }

        /// <summary>
        /// Uses integer squared distance. The strict comparison keeps the first pillar found on a
        /// tie, in x-then-y order. From (5,5), pillars at (4,2) (distance 10) and (2,8) (distance
        /// 18) give (4,2). Returns null when no destructible pillar remains.
        /// </summary>
        public DestructibleBomberPillar FindNearestPillar(Vector2Int origin)
        {
            DestructibleBomberPillar result = null;
            var shortestDistance = float.MaxValue;
            
            for (var x = 0; x < _mapElements.GetLength(0); x++)
            {
                for (var y = 0; y < _mapElements.GetLength(1); y++)
                {
                    if (_mapElements[x, y] is not DestructibleBomberPillar pillar) continue;
                    var distance = (origin - new Vector2Int(x, y)).sqrMagnitude;
                    if (distance >= shortestDistance) continue;
                    shortestDistance = distance;
                    result = pillar;
                }
            }
            
            return result;
        }

        /// <summary>
        /// A cell counts as occupied when it holds a pillar, is the boss cell, or holds any active
        /// bomb other than excludeBomb. Flame floors do not block.
        /// </summary>
        public bool IsPositionOccupied(Vector2Int position, BomberBomb excludeBomb = null)
        {
            if (IsPillarElement(GetElementAtPosition(position)))
            {
                return true;
            }

            if (_boss != null && _boss.CurrentMapPosition == position)
            {
                return true;
            }

            foreach (var bomb in BomberBomb.ActiveBomberBombs)
            {
                if (bomb == excludeBomb) continue;
                if (bomb.CurrentMapPosition == position)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// When fromPosition is given, the item spawns there and is thrown to the cell centre.
        /// Otherwise it is placed directly on the cell.
        /// </summary>
        public void CreateBomb(Data.Items.Item bombItem, Vector2Int position, LivingEntity attacker,
            Vector2? fromPosition = null)
        {
            var spawnWorldPos = GetWorldPosition(position);
            var bombWorldPos = GetWorldPosition(position);
            
            if (fromPosition != null) spawnWorldPos = fromPosition.Value;
            
            var item = bombItem.Spawn(spawnWorldPos, Quaternion.identity);
            if (fromPosition != null)
            {
                item.ThrowToPoint(bombWorldPos, 0.5f, 10f, true);
                item.IsGrounded = false;
            }
            else
            {
                item.transform.position = bombWorldPos;
            }
            
            var bombInstance = item.GetComponent<BomberBomb>();
            bombInstance.Initialize(this, attacker);

            // Random.value is in [0,1], so about 60% of bombs get the effect and arrival trigger.
            // The rest return here with no subscription.
            var effectRandom = UnityEngine.Random.value < 0.6f;
            if (!effectRandom) return;

            // The local function captures bombInstance. Grounded events for other items are
            // ignored and leave the subscription in place. The matching event triggers the bomb at
            // its map cell and then unsubscribes itself.
            void OnArrival(InGameEvent.Item.ItemGroundedEvent e)
            {
                if (e.Item != bombInstance.Item) return;
                bombInstance.RpcTriggerBomb(bombInstance.CurrentMapPosition,false);
                GameEvent.Unsubscribe<InGameEvent.Item.ItemGroundedEvent>(OnArrival);
            }

            bombInstance.RpcUpdateEffect(true);
            GameEvent.Subscribe<InGameEvent.Item.ItemGroundedEvent>(OnArrival);
        }

        
        /// <summary>
        /// Spawns an entity at fromPosition and throws it to the cell centre. If the spawn is not a
        /// LivingEntity, the as-cast yields null and nothing is thrown. No BomberBomb is
        /// initialized here.
        /// </summary>
        public void CreateBomb(Data.Entity entityData, Vector2Int position, LivingEntity currentEntity, Vector2 fromPosition)
        {
            var entity = entityData.Spawn(fromPosition, Quaternion.identity) as LivingEntity;
            if (!entity) return;
            
            var bombWorldPos = GetWorldPosition(position);
            
            entity.ThrowToPoint(bombWorldPos, 0.5f, 10f, true);
        }

        public void RemoveElementAtPosition(Vector2Int currentMapPosition)
        {
            // The Remove call on the list also runs for solid pillars, which are not in the list,
            // so the count stays the same but the event still fires.
            if (_mapElements[currentMapPosition.x, currentMapPosition.y] is BomberPillar pillar)
            {
                _destructiblePillars.Remove(pillar);
                OnPillarCountChanged?.Invoke(DestructiblePillarCount);
            }
            
            // Only the grid slot is cleared; the object is not released to the pool here.
            _mapElements[currentMapPosition.x, currentMapPosition.y] = null;
        }
        
        /// <summary>
        /// Accepts only inner-ring cells, 1 to 9 on an 11-cell axis. It rejects the boss cell
        /// unless excludeBossPosition is false. Pillars are not checked.
        /// </summary>
        public bool IsValidMapPosition(Vector2Int checkPosition, bool excludeBossPosition = true)
        {
            // 경계 체크
            if (checkPosition.x < 1 || checkPosition.x >= _mapElements.GetLength(0) - 1) return false;
            if (checkPosition.y < 1 || checkPosition.y >= _mapElements.GetLength(1) - 1) return false;

            // 보스 위치 체크
            if (excludeBossPosition && _boss != null && _boss.CurrentMapPosition == checkPosition) return false;

            return true;
        }

        /// <summary>
        /// Only inner cells are visited, so border-ring elements survive. Each pillar gets Break,
        /// and then every inner cell, flames included, is nulled.
        /// </summary>
        [ClientRpc]
        public void RpcClearMap()
        {
            _destructibleWallSpawnCandidates.Clear();
            for (var x = 1; x < _mapElements.GetLength(0) - 1; x++)
            {
                for (var y = 1; y < _mapElements.GetLength(1) - 1; y++)
                {
                    if (_mapElements[x, y] is BomberPillar pillar)
                    {
                        pillar.Break();
                    }

                    _mapElements[x, y] = null;
                }
            }
            
            OnClear.Invoke();
        }

        public void SpawnDestructiblePillarEffect(Vector3 pillarPosition)
        {
            NetworkSingleton<EffectManager>.Instance
                .CreateEffect((GameObject)_bomberDestructiblePillarBreakEffect, pillarPosition);
        }

        /// <summary>
        /// A pillar cell is left alone, and an empty cell gets a new pooled flame that is stored in
        /// the grid. An existing flame is refreshed through Reshow. Any other element type is
        /// ignored.
        /// </summary>
        public void SpawnOrRefreshFlameAt(Vector2Int position, Entity attacker = null)
        {
            if (IsPillarElement(GetElementAtPosition(position)))
            {
                return;
            }

            var element = _mapElements[position.x, position.y];
            switch (element)
            {
                case null:
                {
                    var worldPos = GetWorldPosition(position);
                    var flame = PoolManager.Get<BomberFlameFloor>(
                        flameFloorPrefab, worldPos, Quaternion.identity);
                    flame.gameObject.SetActive(true);
                    flame.SetAttacker(attacker as LivingEntity);
                    flame.Initialize(this);
                    flame.transform.position = worldPos;
                    flame.Show(flameDuration);
                    // Storing the flame in the grid makes the next call on this cell take the
                    // Reshow branch, and lets cleanup release it.
                    _mapElements[position.x, position.y] = flame;
                    break;
                }
                case BomberFlameFloor flameFloor:
                    // 기존 화염 발판 : 갱신
                    flameFloor.Reshow(flameDuration);
                    break;
            }
        }
        
        public void DamageElementAtPosition(Vector2Int position, AttackEvent attackEvent)
        {
            // This only records the attack for later reading through GetDamagingPositions; nothing
            // is damaged here.
            DamageEventMap[position.x, position.y] = attackEvent;
        }
        
        /// <summary>
        /// 화염 데미지 대상 좌표 조회
        /// </summary>
        /// <returns>화염 데미지 대상 좌표</returns>
        public IEnumerable<(Vector2Int position, AttackEvent damageEvent)> GetDamagingPositions()
        {
            // The iterator is lazy and yields only non-null slots, in x-then-y order.
            for (var x = 0; x < DamageEventMap.GetLength(0); x++)
            {
                for (var y = 0; y < DamageEventMap.GetLength(1); y++)
                {
                    if (DamageEventMap[x, y] is not { } attackEvent) continue;
                    yield return (new Vector2Int(x, y), attackEvent);
                }
            }
        }

        /// <summary>
        /// 대상 전체 삭제
        /// </summary>
        public void ClearDamagingPositions()
        {
            // Every slot is nulled, and the array keeps its size.
            for (var x = 0; x < DamageEventMap.GetLength(0); x++)
            {
                for (var y = 0; y < DamageEventMap.GetLength(1); y++)
                {
                    DamageEventMap[x, y] = null;
                }
            }
        }
        
        private bool HasAnyFlame()
        {
            // Before the first generation there is no map, and the result is false.
            if (DamageEventMap == null) return false;
            
            for (var x = 0; x < DamageEventMap.GetLength(0); x++)
            {
                for (var y = 0; y < DamageEventMap.GetLength(1); y++)
                {
                    if (DamageEventMap[x, y] != null)
                    {
                        return true;
                    }
                }
            }
            
            return false;
        }

        [ClientRpc]
        public void OnGroggy()
        {
            // Unlike RpcClearMap, this releases every element, border pillars included, and leaves
            // DamageEventMap as it is.
            CleanupExistingElements();
            OnBossGroggy.Invoke();
        }

        [ClientRpc]
        public void OnGroggyEnd()
        {
            // Only raises OnBossGroggyEnd; the grid is not rebuilt here.
            OnBossGroggyEnd.Invoke();
        }
    }
}
