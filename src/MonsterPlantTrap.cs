/*
 * When the trigger item fires, the server locks the door and spawns monsters from the registered
 * plants in randomly sized batches with random pauses between them. It tracks each live monster
 * and unlocks the door only after every spawn has returned and all tracked monsters have died.
 * Awake hooks element spawn events, so plants and the trigger item are picked up whenever their
 * elements appear. A generation counter, raised on each trigger, makes older async spawn work drop
 * out. Clients get RPCs that animate a remaining-monster count in the goal UI, with a colour shift
 * and a size pulse.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Floor;
using LitMotion;
using Mirror;
using UI.Clock;
using UnityEngine;
using ZLinq;
using Random = UnityEngine.Random;

public class MonsterPlantTrap : NetworkBehaviour
{
    /// <summary>
    /// Once spawned, each element adds its SpawnMonsterPlant component to the list that DelaySpawn
    /// draws from.
    /// </summary>
    [SerializeField] private MapNetworkElement[] _spawnElements;
    [SerializeField] private MapNetworkElement _triggerElement;
    /// <summary>
    /// Seconds to wait between batches. Float Random.Range includes both ends.
    /// </summary>
    [SerializeField] private Vector2 _randomDelayRange = new Vector2(0.1f, 0.5f);
    /// <summary>
    /// DelaySpawn adds one to y because integer Random.Range excludes the max, so (3, 7) gives 3 to
    /// 7 plants per batch.
    /// </summary>
    [SerializeField] private Vector2Int _spawnCountRange = new Vector2Int(3, 7);
    [SerializeField] private DoorLocker _doorLocker;

    [Header("Monster Count UI")]
    [SerializeField] private Color goalCountColor = Color.white;
    [SerializeField] private Color monsterRemainingCountColor = Color.red;
    [SerializeField] private Color monsterClearCountColor = Color.green;
    [SerializeField] private bool showMonsterCountUI = true;

    private ITriggerItem _triggerItem;
    /// <summary>
    /// The door opens only when _spawnCompleted is set and both counts are zero. Pending counts
    /// CreateMonster calls that have not returned yet.
    /// </summary>
    private int _remainingMonsterCount = 0;
    private int _pendingSpawnCount = 0;
    private bool _spawnCompleted = false;
    /// <summary>
    /// Raised on each trigger so spawn work started by an earlier trigger no longer touches the counts.
    /// </summary>
    private int _triggerGeneration = 0;
    private readonly HashSet<LivingEntity> _spawnedMonsters = new();
    private List<SpawnMonsterPlant> _registeredSpawnMonsterPlants = new();

    /// <summary>
    /// Client-side display state for the animated count. _maxMonsterCount is the largest total seen
    /// since the last trigger RPC.
    /// </summary>
    private int _displayMonsterCount = 0;
    private int _maxMonsterCount = 0;
    private int _beforeMonsterCount = 0;
    private bool _isCounting = false;
    private MotionHandle _countMotionHandle;
    private Tween _sizeTween;

    private void Awake()
    {
        _triggerElement.OnSpawned += OnTriggerElementSpawned;

        foreach (var spawnElement in _spawnElements)
        {
            if (spawnElement != null)
            {
                spawnElement.OnSpawned += RegisterSpawnMonsterPlant;
            }
        }
    }

    private void OnTriggerElementSpawned(GameObject obj)
    {
        if (obj.TryGetComponent(out _triggerItem))
        {
            _triggerItem.OnTrigger += OnTriggered;
        }
    }

    private void OnDisable()
    {
        if (showMonsterCountUI)
        {
            CleanupMonsterCountTracking();
        }
    }

    private void OnTriggered()
    {
        // Only the server drives spawning and counting. Clients learn the outcome through the
        // RPCs.
        if (!NetworkServer.active) return;

        _doorLocker.SetLockState(true);
        _doorLocker.StopTimer();

        // Reset before spawning so a retrigger starts counting from zero; monsters and spawns from an
        // earlier trigger stop being tracked.
        _triggerGeneration++;
        UntrackSpawnedMonsters();
        _remainingMonsterCount = 0;
        _pendingSpawnCount = 0;
        _spawnCompleted = false;

        // Clients reset their display state here, before the first count update for this trigger
        // arrives.
        RpcOnTrapTriggered();

        DelaySpawn().Forget();
    }

    [ClientRpc]
    private void RpcOnTrapTriggered()
    {
        if (showMonsterCountUI)
        {
            InitializeMonsterCountTracking();
        }
    }

    [ClientRpc]
    private void RpcUpdateMonsterCount(int remaining, int max)
    {
        if (!showMonsterCountUI) return;
        // The server sends the same total as both arguments, so max keeps the peak total, which
        // the colour scale in UpdateGoalTextWithEffects is measured against.
        _maxMonsterCount = Mathf.Max(_maxMonsterCount, max);
        OnMonsterCountChanged(remaining);
    }

    [ClientRpc]
    private void RpcOnTrapCleared()
    {
        if (showMonsterCountUI)
        {
            CleanupMonsterCountTracking();
        }
    }

    private async UniTask DelaySpawn()
    {
        var generation = _triggerGeneration;
        // Unity null checks drop destroyed plants. The list is shuffled so each trigger spawns in
        // a random order.
        var validPlants = _registeredSpawnMonsterPlants.Where(plant => plant != null).ToList();
        validPlants.Shuffle();

        var currentIndex = 0;
        while (currentIndex < validPlants.Count)
        {
            if (currentIndex > 0)
            {
                var delay = Random.Range(_randomDelayRange.x, _randomDelayRange.y);
                await UniTask.WaitForSeconds(delay);
                // A newer trigger has raised the generation while this loop waited, so this stale
                // loop stops.
                if (generation != _triggerGeneration) return;
            }

            int spawnCount = Random.Range(_spawnCountRange.x, _spawnCountRange.y + 1);
            var endIndex = Mathf.Min(currentIndex + spawnCount, validPlants.Count);

            for (int i = currentIndex; i < endIndex; i++)
            {
                // Counted before the async call starts, so CheckDoorUnlock cannot open the door
                // while creations are still outstanding.
                _pendingSpawnCount++;
                TriggerSpawnMonsterPlants(validPlants[i]).Forget();
            }

            currentIndex = endIndex;
        }

        // With no valid plants the loop is skipped, and the door unlocks right away.
        _spawnCompleted = true;
        CheckDoorUnlock();
    }

    private void UntrackSpawnedMonsters()
    {
        foreach (var entity in _spawnedMonsters)
        {
            if (entity != null)
            {
                entity.OnServerDeadEvent -= OnMonsterDead;
            }
        }
        _spawnedMonsters.Clear();
    }

    private async UniTask TriggerSpawnMonsterPlants(SpawnMonsterPlant spawnMonsterPlant)
    {
        var generation = _triggerGeneration;
        var monsters = await spawnMonsterPlant.CreateMonster();
        // Results from an earlier trigger are dropped without touching the counters, which were
        // reset for the newer trigger.
        if (generation != _triggerGeneration) return;
        _pendingSpawnCount--;

        if (!NetworkServer.active) return;

        foreach (var monster in monsters)
        {
            // HashSet.Add returns false for a monster that is already tracked, so no monster is
            // counted twice. Monsters that are already dead are skipped.
            if (monster != null && !monster.IsDead && _spawnedMonsters.Add(monster))
            {
                _remainingMonsterCount++;
                monster.OnServerDeadEvent += OnMonsterDead;
            }
        }

        // Pending spawns are included, so the shown count does not reach zero mid-spawn. For
        // example, 4 live monsters and 2 pending calls send 6.
        var total = _remainingMonsterCount + _pendingSpawnCount;
        RpcUpdateMonsterCount(total, total);

        CheckDoorUnlock();
    }

    [Server]
    private void OnMonsterDead(AttackEvent attackEvent)
    {
        var monster = attackEvent.target as LivingEntity;
        // Deaths of untracked monsters, such as ones from an earlier trigger, are ignored.
        if (monster == null || !_spawnedMonsters.Contains(monster))
        {
            return;
        }

        monster.OnServerDeadEvent -= OnMonsterDead;
        _spawnedMonsters.Remove(monster);
        _remainingMonsterCount--;
        
        var total = _remainingMonsterCount + _pendingSpawnCount;
        RpcUpdateMonsterCount(total, total);

        CheckDoorUnlock();
    }

    [Server]
    private void CheckDoorUnlock()
    {
        // All three conditions must hold. Without the _spawnCompleted check, the door could open
        // after the first batch was cleared while later batches were still waiting on their delay.
        if (!_spawnCompleted || _pendingSpawnCount > 0 || _remainingMonsterCount > 0)
        {
            return;
        }

        _doorLocker.SetLockState(false);
        RpcOnTrapCleared();
    }

    private void RegisterSpawnMonsterPlant(GameObject obj)
    {
        var spawnMonsterPlant = obj.GetComponent<SpawnMonsterPlant>();
        if (spawnMonsterPlant != null)
        {
            _registeredSpawnMonsterPlants.Add(spawnMonsterPlant);
        }
    }

    private void OnDestroy()
    {
        if (_triggerElement != null)
        {
            _triggerElement.OnSpawned -= OnTriggerElementSpawned;
        }

        if (_spawnElements != null)
        {
            foreach (var spawnElement in _spawnElements)
            {
                if (spawnElement != null)
                {
                    spawnElement.OnSpawned -= RegisterSpawnMonsterPlant;
                }
            }
        }

        if (_triggerItem != null)
        {
            _triggerItem.OnTrigger -= OnTriggered;
        }

        // Removes the death handlers from any monsters still tracked.
        UntrackSpawnedMonsters();

        if (showMonsterCountUI)
        {
            CleanupMonsterCountTracking();
        }
    }

    #region UI Methods
    private void InitializeMonsterCountTracking()
    {
        _maxMonsterCount = 0;
        _displayMonsterCount = 0;
        _beforeMonsterCount = 0;
        _isCounting = false;

        if (_countMotionHandle.IsActive())
        {
            _countMotionHandle.Cancel();
        }
    }

    private void CleanupMonsterCountTracking()
    {
        if (_countMotionHandle.IsActive())
        {
            _countMotionHandle.Cancel();
        }

        if (_sizeTween != null && _sizeTween.IsActive())
        {
            _sizeTween.Kill();
        }

        ShowGoalTextWithColor("", 0);
    }

    private void OnMonsterCountChanged(int monsterCount)
    {
        if (_countMotionHandle.IsActive())
        {
            _countMotionHandle.Cancel();
        }

        // Animates from the currently shown value to the new count over 0.5 s. Bind passes this as
        // state, and each frame writes the value back so a later change starts from where the
        // animation is.
        _countMotionHandle = LMotion.Create(_displayMonsterCount, monsterCount, 0.5f)
            .WithEase(LitMotion.Ease.OutQuad)
            .WithOnComplete(() => _isCounting = false)
            .Bind(this, (value, state) =>
            {
                _displayMonsterCount = value;
                state.UpdateGoalTextWithEffects(value);
            });
    }

    private void UpdateGoalTextWithEffects(int entityCount)
    {
        if (entityCount <= 0)
        {
            ShowGoalTextWithColor("", 0);
            return;
        }

        string value = entityCount.ToString();
        // Blend factor from the remaining colour to the clear colour. With max 20 and 15 left, t =
        // 1 - 5/10 = 0.5. At 10 or fewer, t is 1, giving the full clear colour.
        var t = _maxMonsterCount > 10 ? 1 - (entityCount - 10) / (float)(_maxMonsterCount - 10) : 1;
        if (entityCount <= 10)
        {
            t = 1;
        }

        var color = Color.Lerp(monsterRemainingCountColor, monsterClearCountColor, t);

        // The pulse plays only when the count is 10 or below and differs from the last pulsed
        // value, so each value pulses at most once.
        if (!_isCounting && entityCount <= 10 && _beforeMonsterCount != entityCount)
        {
            _beforeMonsterCount = entityCount;
            if (GoalUI.IsExist)
            {
                if (GoalUI.Instance.GoalTarget != null && (_sizeTween == null || !_sizeTween.IsActive()))
                {
                    // Scales the goal target to 2 over 0.2 s, then yoyos back, two loops in total.
                    // A new pulse is not started while one is active.
                    _sizeTween = GoalUI.Instance.GoalTarget.transform.DOScale(2f, 0.2f).SetLoops(2, DG.Tweening.LoopType.Yoyo)
                        .SetEase(DG.Tweening.Ease.InQuad);
                }
            }
        }

        if (!GoalUI.IsExist)
        {
            return;
        }

        string howManyText = $"<color=#{ToHex(color)}>{value}</color>";
        GoalUI.Instance.ShowGoalText("UI_GoalKillAll", howManyText);
    }

    private void ShowGoalTextWithColor(string text, int count)
    {
        if (!GoalUI.IsExist) return;

        // A positive count is tinted with goalCountColor. Otherwise a plain "0" is shown.
        if (count > 0)
        {
            string value = $"<color=#{ToHex(goalCountColor)}>{count}</color>";
            GoalUI.Instance.ShowGoalText(text, value);
        }
        else
        {
            GoalUI.Instance.ShowGoalText(text, "0");
        }
    }

    private static string ToHex(Color color)
    {
        // Alpha is ignored. For example, r = 1 becomes 255, written as "FF", giving an RRGGBB
        // string for the rich-text colour tag.
        return $"{(int)(color.r * 255f):X2}{(int)(color.g * 255f):X2}{(int)(color.b * 255f):X2}";
    }
    #endregion
}
