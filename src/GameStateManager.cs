/*
 * Publishes reactive flags for enemy presence, combat mode and night time. They are built only
 * after the local player exists, so the three properties are null until that await completes.
 */
using Cysharp.Threading.Tasks;
using ObservableCollections;
using R3;
using UnityEngine;

[SingletonLifeTime(LifeTime.Scene)]
public class GameStateManager : MonoSingleton<GameStateManager>
{
    public ReadOnlyReactiveProperty<bool> IsAnyEnemy;
    public ReadOnlyReactiveProperty<bool> IsCombatMode;
    public ReadOnlyReactiveProperty<bool> IsNightTime;

    protected override void Awake()
    {
        base.Awake();
        InitializeAsync().Forget();
    }

    private async UniTaskVoid InitializeAsync()
    {
        await PlayerManager.WaitForLocalPlayerAsync();
        // Each change in the enemy count maps to whether any enemy remains, so a count going from
        // 0 to 1 emits true.
        IsAnyEnemy = EntityManager.Instance.ObservableEnemies.ObserveCountChanged()
            .Select(x => x > 0)
            .ToReadOnlyReactiveProperty();
        // Combat mode is the same property object as IsAnyEnemy, not a separate stream.
        IsCombatMode = IsAnyEnemy;
        // The DayCycleManager is looked up when the property subscribes. The initial value comes
        // from its current state, and each status change updates it. Disposing unhooks the
        // handler.
        IsNightTime = Observable.Create<bool>(observer =>
        {
            DayCycleManager dayCycleManager = NetworkSingleton<DayCycleManager>.Instance;
            if (dayCycleManager != null)
            {
                observer.OnNext(dayCycleManager.DayCycleType == DayCycleType.Night);
                DayCycleManager.OnDayStatusChangeDelegate onStatusChanged = type => observer.OnNext(type == DayCycleType.Night);
                dayCycleManager.OnStatusChanged += onStatusChanged;
                return Disposable.Create(()=>dayCycleManager.OnStatusChanged -= onStatusChanged);
            }
            // Without a DayCycleManager, the flag stays false and never changes.
            observer.OnNext(false);
            return Disposable.Empty;
        }).ToReadOnlyReactiveProperty();
    }
}
