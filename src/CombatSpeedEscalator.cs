/*
 * On the server, makes non-boss enemies stronger during combat through multiplicative stat
 * modifiers that rise from 1x to 2x move speed, 2x attack speed and 3x damage. After the local
 * player exists, it subscribes to combat start and end, pause changes, and enemy add and remove.
 * Combat start resets everything, then waits for any playing wave to finish and a further 120
 * seconds before ramping begins. While ramping and not paused, Update advances elapsed time and
 * rewrites every tracked modifier over 120 seconds. Reset removes all modifiers and cancels the
 * pending delay; it runs at combat start, combat end and destroy.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using InGameEvent.UnderworldEvent;
using Mirror;
using R3;
using UnityEngine;

[SingletonLifeTime(LifeTime.Scene)]
public class CombatSpeedEscalator : MonoSingleton<CombatSpeedEscalator>
{
    private const float DelayAfterSpawn = 120f;
    private const float RampDuration = 120f;
    private const float MaxMoveSpeedMultiplier = 2f;
    private const float MaxAttackSpeedMultiplier = 2f;
    private const float MaxAttackDamageMultiplier = 3f;

    /// <summary>
    /// Holds one modifier triple per enemy; Update changes these same objects in place instead of
    /// adding new ones.
    /// </summary>
    private readonly Dictionary<LivingEntity, (StatModifierMultiplicative move, StatModifierMultiplicative attackSpeed, StatModifierMultiplicative attackDamage)> _modifiers = new();
    private readonly CompositeDisposable _disposables = new();

    private float _elapsedTime;
    private bool _isRamping;
    private bool _isPaused;
    /// <summary>
    /// Linked to the destroy token, so either Reset or destruction of this object cancels the
    /// pending ramp delay.
    /// </summary>
    private CancellationTokenSource _cts;

    protected override void Awake()
    {
        base.Awake();
        // Subscriptions happen only once the local player exists, so no events are handled before
        // then.
        WaitForPlayersAsync(destroyCancellationToken).Forget();
    }

    private async UniTaskVoid WaitForPlayersAsync(CancellationToken token)
    {
        await PlayerManager.WaitForLocalPlayerAsync(token);

        GameEvent.Subscribe<OnCombatStartEvent>(OnCombatStart);
        GameEvent.Subscribe<OnCombatEndEvent>(OnCombatEnd);
        NetworkSingleton<DayCycleManager>.Instance.OnPlayStateChange += OnPlayStateChange;
        MonoSingleton<EntityManager>.Instance.ObservableEnemies.ObserveAdd()
            .Subscribe(this, (evt, self) => self.OnEnemyAdded(evt.Value))
            .AddTo(_disposables);
        MonoSingleton<EntityManager>.Instance.ObservableEnemies.ObserveRemove()
            .Subscribe(this, (evt, self) => self.OnEnemyRemoved(evt.Value))
            .AddTo(_disposables);
    }

    private void OnCombatStart(OnCombatStartEvent evt)
    {
        if (!NetworkServer.active) return;

        Reset();
        // Reset has already cancelled any earlier delay, so two overlapping ramp starts cannot
        // both run.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        StartRampDelayAsync(_cts.Token).Forget();
    }

    private async UniTaskVoid StartRampDelayAsync(CancellationToken token)
    {
        if (NetworkSingleton<WaveManager>.IsExist && NetworkSingleton<WaveManager>.Instance.IsPlaying)
            await UniTask.WaitUntil(() => !NetworkSingleton<WaveManager>.Instance.IsPlaying, cancellationToken: token);

        // Converts seconds to milliseconds, so 120 becomes 120000.
        await UniTask.Delay((int)(DelayAfterSpawn * 1000), cancellationToken: token);
        _isRamping = true;
    }

    private void OnPlayStateChange(PlayState state)
    {
        _isPaused = state == PlayState.Pause;
    }

    private void Update()
    {
        if (!NetworkServer.active || !_isRamping || _isPaused) return;

        _elapsedTime += Time.deltaTime;
        // At 60 seconds elapsed t is 0.5, giving move 1.5, attack speed 1.5 and damage 2; from 120
        // seconds on, t stays at 1, giving 2, 2 and 3.
        var t = Mathf.Clamp01(_elapsedTime / RampDuration);

        var moveValue = Mathf.Lerp(1f, MaxMoveSpeedMultiplier, t);
        var attackSpeedValue = Mathf.Lerp(1f, MaxAttackSpeedMultiplier, t);
        var attackDamageValue = Mathf.Lerp(1f, MaxAttackDamageMultiplier, t);

        foreach (var (entity, (move, attackSpeed, attackDamage)) in _modifiers)
        {
            move.Value = moveValue;
            // Each stat is refreshed right after its modifier value changes.
            entity.Stat.MoveSpeed.Refresh();

            attackSpeed.Value = attackSpeedValue;
            entity.Stat.AttackSpeed.Refresh();

            attackDamage.Value = attackDamageValue;
            entity.Stat.AttackDamage.Refresh();
        }
    }

    private void OnEnemyAdded(LivingEntity entity)
    {
        if (!NetworkServer.active) return;
        // Bosses are never scaled, and an enemy that already has modifiers is not given a second
        // set.
        if (entity.TryGetComponent<BossBase>(out _)) return;
        if (_modifiers.ContainsKey(entity)) return;

        if (entity.IsInitialized)
        {
            ApplyModifier(entity);
        }
        else
        {
            // An enemy whose stats are not ready yet gets its modifiers later; the handler removes
            // itself and checks again for a destroyed or already handled entity.
            entity.OnInitStatEvent += Handler;
            return;

            void Handler()
            {
                entity.OnInitStatEvent -= Handler;
                if (entity == null || _modifiers.ContainsKey(entity)) return;
                ApplyModifier(entity);
            }
        }
    }

    private void ApplyModifier(LivingEntity entity)
    {
        // An enemy that spawns mid-ramp starts at the current multiplier; for example, at 30
        // seconds elapsed its damage is 1.5. Before ramping begins, every multiplier is 1.
        var t = _isRamping ? Mathf.Clamp01(_elapsedTime / RampDuration) : 0f;
        var moveValue = Mathf.Lerp(1f, MaxMoveSpeedMultiplier, t);
        var attackSpeedValue = Mathf.Lerp(1f, MaxAttackSpeedMultiplier, t);
        var attackDamageValue = Mathf.Lerp(1f, MaxAttackDamageMultiplier, t);

        // Passing this as the source is what lets RemoveStatModifierFromSource take the modifiers
        // off later.
        var moveModifier = new StatModifierMultiplicative(this, moveValue);
        var attackSpeedModifier = new StatModifierMultiplicative(this, attackSpeedValue);
        var attackDamageModifier = new StatModifierMultiplicative(this, attackDamageValue);

        entity.Stat.MoveSpeed.AddStatModifier(moveModifier);
        entity.Stat.AttackSpeed.AddStatModifier(attackSpeedModifier);
        entity.Stat.AttackDamage.AddStatModifier(attackDamageModifier);

        _modifiers[entity] = (moveModifier, attackSpeedModifier, attackDamageModifier);
    }

    private void OnEnemyRemoved(LivingEntity entity)
    {
        // Enemies that were never modified are ignored.
        if (!_modifiers.Remove(entity)) return;

        entity.Stat.MoveSpeed.RemoveStatModifierFromSource(this);
        entity.Stat.AttackSpeed.RemoveStatModifierFromSource(this);
        entity.Stat.AttackDamage.RemoveStatModifierFromSource(this);
    }

    private void OnCombatEnd(OnCombatEndEvent evt)
    {
        if (!NetworkServer.active) return;

        Reset();
    }

    private void Reset()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;

        _isRamping = false;
        _elapsedTime = 0f;

        foreach (var (entity, _) in _modifiers)
        {
            // Destroyed entities are skipped, but their entries are still cleared below.
            if (entity == null) continue;

            entity.Stat.MoveSpeed.RemoveStatModifierFromSource(this);
            entity.Stat.AttackSpeed.RemoveStatModifierFromSource(this);
            entity.Stat.AttackDamage.RemoveStatModifierFromSource(this);
        }

        _modifiers.Clear();
    }

    protected override void OnDestroy()
    {
        Reset();
        GameEvent.Unsubscribe<OnCombatStartEvent>(OnCombatStart);
        GameEvent.Unsubscribe<OnCombatEndEvent>(OnCombatEnd);
        // DayCycleManager may already be gone during teardown, so its existence is checked first.
        if (NetworkSingleton<DayCycleManager>.IsExist)
            NetworkSingleton<DayCycleManager>.Instance.OnPlayStateChange -= OnPlayStateChange;
        // Ends the enemy add and remove subscriptions.
        _disposables.Dispose();
        base.OnDestroy();
    }
}
