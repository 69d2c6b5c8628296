/*
 * Keeps the scene's registry of badges and tracks which ones the team has applied, keeping the
 * server and clients in step through Mirror. On the server, Start registers each badge type by
 * spawning a networked initializer. ServerApplyBadge records a choice, and RpcApplyBadge then
 * applies it on every client, where unique badges replace one another. Upgrade and RandomUpgrade
 * advance an internal counter from which the synced Level is derived, and RpcSetLevel mirrors that
 * counter to clients. GetRandomBadges draws offers from weighted Database tables, first picking a
 * badge level and then badges within it.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Cysharp.Threading.Tasks.Linq;
using Data.AI;
using Data.Badges;
using Direction;
using CyvaVan.Data;
using Mirror;
using R3;
using Traits;
using UnityEngine;
using UnityEngine.Events;
using ZLinq;
using Random = UnityEngine.Random;

[SingletonLifeTime(LifeTime.Scene)]
public class BadgeHolder : NetworkSingleton<BadgeHolder> {
    /// <summary>
    /// Every registered badge, keyed by its data Id. On the server RegisterBadge fills it;
    /// elsewhere only AddBadge does. A repeated Id makes Dictionary.Add throw.
    /// </summary>
    private readonly Dictionary<string, Badge> _upgrades = new();
    /// <summary>
    /// Exact runtime types of applied badges, read by IsApplied&lt;T&gt;; a subclass does not count
    /// as its base type.
    /// </summary>
    private readonly HashSet<Type> _upgradedTypes = new();
    /// <summary>
    /// Data of applied badges. Every offer query excludes entries found here, and a unique badge
    /// swap removes the old entry.
    /// </summary>
    private readonly List<Data.Badges.Badge> _upgradedBadges = new();
    /// <summary>
    /// Server-side record of the current unique badge's data, used only by ServerApplyBadge to drop
    /// the previous one from the applied sets.
    /// </summary>
    private Data.Badges.Badge _serverUniqueBadge;
    /// <summary>
    /// Current unique badge on this peer, replaced in ApplyUniqueBadge; it starts null so the first
    /// unique badge has nothing to remove.
    /// </summary>
    private readonly ReactiveProperty<Badge> _uniqueBadge = new(null);

    [SerializeField] private BadgeInitializer badgePrefab;

    /// <summary>
    /// 이전 유니크 배지 Badge 인스턴스 참조.
    /// ApplyUniqueBadge()에서 갱신됨.
    /// </summary>
    public Badge previousUniqueBadge;

    /// <summary>
    /// Observers see each unique badge swap made in ApplyUniqueBadge.
    /// </summary>
    public ReadOnlyReactiveProperty<Badge> UniqueBadge => _uniqueBadge;

    public event Action OnUpgradeLevelChanged;

    [SyncVar(hook = nameof(ChangeUpgradeLevel))]
    private int _internalLevel;
    // The setter Mirror's weaver makes for a [SyncVar]: set the field, run the hook on a change.
    public int Network_internalLevel {
        get => _internalLevel;
        set { if (_internalLevel == value) return; var old = _internalLevel; _internalLevel = value; ChangeUpgradeLevel(old, value); }
    }

    public float CostMultiplier { get; private set; } = 1f;
    /// <summary>
    /// Number of internal steps per level: with 4, internal steps 0 to 3 give level 1 and 4 to 7
    /// give level 2.
    /// </summary>
    public int LevelUpInterval { get; private set; } = 4;
    public int MaxLevel { get; private set; } = 16;

    public int Level {
        get => _internalLevel;
        private set => Network_internalLevel = value;
    }

    /// <summary>
    /// Local counter of upgrades taken; unlike Level it is not a SyncVar and reaches clients only
    /// through RpcSetLevel.
    /// </summary>
    public int InternalLevel { get; private set; }

    public UnityEvent<Badge> OnBadgeApplied { get; } = new();
    public UnityEvent<Badge> OnBadgeHide { get; } = new();

    /// <summary>
    /// Sets only the internal counter; Level, the level-changed event and clients are untouched
    /// until the next Upgrade or RpcSetLevel.
    /// </summary>
    public void ForceUpgrade(int level) {
        InternalLevel = level;
    }

    public void HideBadge(Badge badge) {
        OnBadgeHide.Invoke(badge);
    }

    void Start() {
        InitializeBadges();
    }

    /// <summary>
    /// Throws KeyNotFoundException for an id that was never registered.
    /// </summary>
    public Badge GetBadge(string upgradeId) {
        return _upgrades[upgradeId];
    }

    public Badge GetBadge(Data.Badges.Badge upgradeData) {
        return GetBadge(upgradeData.Id);
    }

    [ClientRpc]
    void RpcApplyBadge(BadgeInitializer upgrade) {
        // Runs on each client. The async body waits for the initializer to finish setting up its
        // Badge before applying it, so Badge and Data are not read too early. A unique badge first
        // evicts the previous one, then listeners and the tutorial tracker are told.
        UniTask.Void(async () => {
            if (upgrade == null) {
                Debug.LogError("Upgrade is null");
                return;
            }

            await upgrade.WaitForInitialized();
            upgrade.Badge.Apply();
            _upgradedBadges.Add(upgrade.Badge.Data);
            _upgradedTypes.Add(upgrade.Badge.GetType());
            if (upgrade.Badge.Data.IsUnique) {
                ApplyUniqueBadge(upgrade.Badge);
            }

            OnBadgeApplied.Invoke(upgrade.Badge);
            TutorialActionTracker.MarkCompleted(TutorialAction.TeamUpgrade);
        });
    }

    void ApplyUniqueBadge(Badge newBadge) {
        // The outgoing unique badge is hidden, removed and dropped from both applied sets before
        // the new one is stored, so only one unique badge stays applied on this peer.
        var prev = _uniqueBadge.CurrentValue;
        previousUniqueBadge = prev;
        if (prev != null) {
            HideBadge(prev);
            prev.Remove();
            _upgradedTypes.Remove(prev.GetType());
            _upgradedBadges.Remove(prev.Data);
        }

        _uniqueBadge.Value = newBadge;
    }

    public IEnumerable<Data.Badges.Badge> GetUpgradedBadges() {
        return _upgradedBadges;
    }

    public List<string> DefaultItems() {
        return new List<string> {
            "Item_HotPepper",
            "Item_PoisonPotato",
            "Item_AttackSpeedPotion",
            "Item_MoveSpeedPotion"
        };
    }

    //플레이어가 장착할 수 있는 무기 id리스트
    public List<string> ActiveWeaponBadges() {
        // Weapon unlock badges whose data has been applied, mapped to the item ids they unlock.
        return _upgrades.Values
            .Where(x => x is Badges.ItemBadge.WeaponUnlockUpgrade)
            .Cast<Badges.ItemBadge.WeaponUnlockUpgrade>()
            .Where(x => _upgradedBadges.Contains(x.Data))
            .Select(x => x.ItemId)
            .ToList();
    }

    // 배치 가능한 포션 id 리스트
    public List<string> ActiveItemBadges() {
        return _upgrades.Values
            .Where(x => x is Badges.ItemBadge.ItemUnlockUpgrade)
            .Where(x => !(x is Badges.ItemBadge.WeaponUnlockUpgrade))
            .Cast<Badges.ItemBadge.ItemUnlockUpgrade>()
            .Where(x => _upgradedBadges.Contains(x.Data))
            .Select(x => x.ItemId)
            .ToList();
    }

    public string GetRandomAvailableWeaponId() {
        var ids = ActiveWeaponBadges();
        // Two base weapons are always in the pool, so a weapon id is returned even when no weapon
        // badge is applied.
        ids.Add("Item_Slipper");
        ids.Add("Item_Branch");

        if (ids.Count == 0) {
            throw new Exception("No upgraded weapon badges available.");
        }

        ids.Shuffle();

        return ids.First();
    }

    public string GetRandomAvailableItemId() {
        var ids = ActiveItemBadges();

        // With no item badges applied, one of the four default items is picked instead.
        if (ids.Count == 0) {
            var defaults = DefaultItems();
            defaults.Shuffle();
            return defaults.First();
        }

        ids.Shuffle();

        return ids.First();
    }

    public bool IsApplied<T>() where T : Badge {
        // Matches the exact type stored by GetType, so asking for a base class returns false
        // unless that very type was applied.
        return _upgradedTypes.Contains(typeof(T));
    }

    public bool IsApplied(Data.Badges.Badge badge) {
        return _upgradedBadges.Contains(badge);
    }

    public bool IsActiveUniqueBadge(Badge badge) {
        return _uniqueBadge.CurrentValue == badge;
    }

    protected void RegisterBadge<T>() where T : Badge, new() {
        // Only the server creates badges; clients get the spawned initializer objects from Mirror.
        if (!NetworkServer.active) return;

        var type = typeof(T);
        var newBadge = Instantiate(badgePrefab);
        // The object is spawned before InitializeBadge runs. If the result is null or not marked
        // in game, it is unspawned and destroyed and the badge is not registered.
        NetworkServer.Spawn(newBadge.gameObject);

        var upgrade = newBadge.InitializeBadge(type);

        if (upgrade?.Data.IsInGame != true) {
            NetworkServer.Destroy(newBadge.gameObject);
            Destroy(newBadge.gameObject);
            return;
        }

        // Enabled state starts from the data; GetNextBadges, GetRandomBadges and GetBadgeLevel
        // only offer enabled badges.
        upgrade.IsEnabled = upgrade.Data.IsEnabled;

        _upgrades.Add(upgrade.Data.Id, upgrade);
    }

    protected virtual void InitializeBadges() {
        RegisterBadge<Badges.ItemBadge.BoneBadge>();
        RegisterBadge<Badges.ItemBadge.OhammerBadge>();
        RegisterBadge<Badges.ItemBadge.ThrowingStarBadge>();
        RegisterBadge<Badges.ItemBadge.ShurikenBadge>();
        RegisterBadge<Badges.ItemBadge.ShotgunBadge>();
        RegisterBadge<Badges.ItemBadge.SmallHealPotionBadge>();
        RegisterBadge<Badges.ItemBadge.BreadBadge>();
        RegisterBadge<Badges.ItemBadge.MiddleHealPotionBadge>();
        RegisterBadge<Badges.ItemBadge.SmallArmorBadge>();
        RegisterBadge<Badges.ItemBadge.BigArmorBadge>();
        RegisterBadge<Badges.ItemBadge.BigHealPotionBadge>();
        RegisterBadge<Badges.ItemBadge.SwatterBadge>();
        RegisterBadge<Badges.ItemBadge.HighHeelBadge>();
        RegisterBadge<Badges.ItemBadge.CombatBootsBadge>();
        RegisterBadge<Badges.ItemBadge.WrenchBadge>();
        RegisterBadge<Badges.ItemBadge.CrowbarBadge>();
        RegisterBadge<Badges.ItemBadge.ShovelBadge>();
        RegisterBadge<Badges.ItemBadge.PedestrianSignBadge>();
        RegisterBadge<Badges.ItemBadge.BrickBadge>();
        RegisterBadge<Badges.ItemBadge.ScrewdriverBadge>();
        RegisterBadge<Badges.ItemBadge.RulerBadge>();
        RegisterBadge<Badges.ItemBadge.SpearBadge>();
        RegisterBadge<Badges.ItemBadge.KitchenKnifeBadge>();
        RegisterBadge<Badges.ItemBadge.MaceBadge>();
        RegisterBadge<Badges.ItemBadge.KarambitBadge>();
        RegisterBadge<Badges.ItemBadge.EM12Badge>();
        RegisterBadge<Badges.ItemBadge.ThrowingGunBadge>();
        RegisterBadge<Badges.ItemBadge.MP5KBadge>();
        RegisterBadge<Badges.ItemBadge.ExcailburBadge>();
        RegisterBadge<Badges.ItemBadge.ChainsawBadge>();
        RegisterBadge<Badges.ItemBadge.BigSwordBadge>();
        RegisterBadge<Badges.ItemBadge.MiniGunBadge>();
        RegisterBadge<Badges.ItemBadge.LightsaberBadge>();
        RegisterBadge<Badges.ItemBadge.GuitarBadge>();
        RegisterBadge<Badges.ItemBadge.FlameThrowerBadge>();
        RegisterBadge<BombBoxUpgrade>();
        RegisterBadge<VendingMachineBadge>();
        RegisterBadge<MerchantBadge>();
        RegisterBadge<AddTraitSlotBadge1>();
        RegisterBadge<DisableCommonWeapon>();
        RegisterBadge<DisableUncommonWeapon>();
        RegisterBadge<UpgradeWeaponRank>();
        RegisterBadge<BlacksmithBadge>();
        RegisterBadge<Badges.IncreaseAttackDamage>();
        RegisterBadge<Badges.IncreaseMaxHealth>();
        RegisterBadge<Badges.IncreaseBurnAndPoison>();
        RegisterBadge<Badges.IncreasePunchDamage>();
        RegisterBadge<Badges.IncreaseMeleeDamage>();
        RegisterBadge<Badges.IncreaseRangedDamage>();
        RegisterBadge<OreAttackDamage>();
        RegisterBadge<OreMaxHealth>();
        RegisterBadge<CheapCamp>();
    }

    [Server]
    public void Upgrade() {
        // Level is computed from the counter before the increment and then synced by the SyncVar.
        // With LevelUpInterval 4, InternalLevel 3 gives Level 1 and becomes 4; the next call gives
        // Level 2 and makes it 5.
        Level = InternalLevel / LevelUpInterval + 1;
        InternalLevel++;
        StatisticCollector.Collect("badgeLevelUp", new {
            preLevel = Level - 1,
            curLevel = Level,
            internalLevel = InternalLevel
        });
        UpgradeUI.Instance.OnUpgradeStarted();

        // Clients receive the counter after the increment, which RpcSetLevel maps back to the same
        // level.
        RpcSetLevel(InternalLevel);
    }

    [Server]
    public void RandomUpgrade() {
        Level = InternalLevel / LevelUpInterval + 1;
        InternalLevel++;
        // Draws one offer from the weighted tables and applies it at once without showing a
        // choice. If nothing is offered it returns before clients get the new counter.
        var badges = GetRandomBadges(1);
        if (badges.Length == 0) {
            return;
        }

        var badge = badges[Random.Range(0, badges.Length)];
        if (!string.IsNullOrEmpty(badge.UpgradeId)) {
            ServerApplyBadge(badge.UpgradeId);
        }
        RpcSetLevel(InternalLevel);
    }

    [ClientRpc]
    void RpcSetLevel(int internalLevel) {
        // Undoes the post-increment shift: internalLevel 5 gives (5-1)/4+1 = 2, matching what
        // Upgrade set. Setting Level here also runs the change hook through Network_internalLevel.
        Level = (internalLevel - 1) / LevelUpInterval + 1;
        InternalLevel = internalLevel;
        // From the third upgrade on, two named spawn entries are turned off on this peer.
        if (InternalLevel >= 3) {
            BaseItemSpawner.Instance.GetSpawnData("Spawner_NoTraitMeleeBox_0").IsEnabled = false;
            BaseItemSpawner.Instance.GetSpawnData("Spawner_NoTraitRangedBox_0").IsEnabled = false;
        }
    }

    /// <summary>
    /// SyncVar hook; both values are ignored and listeners re-read Level themselves.
    /// </summary>
    void ChangeUpgradeLevel(int _, int newValue) {
        OnUpgradeLevelChanged?.Invoke();
    }

    public virtual BadgeInfo[] GetNextBadges() {
        // Every enabled badge not yet applied, sorted by data Id, with no weighting.
        return _upgrades
            .Values.Where(x => x.IsEnabled)
            .Where(x => !_upgradedBadges.Contains(x.Data))
            .OrderBy(x => x.Data.Id)
            .Select(BadgeInfo.From)
            .ToArray();
    }

    public BadgeInfo[] GetRandomBadges(int count) {
        var upgradeLevel = InternalLevel;

        // The upgrade count is clamped to the number of BadgePercent rows, so late upgrades reuse
        // the last row's weights; rows are looked up by the level as a string key.
        if (upgradeLevel > Database.GetAll<BadgePercent>().Count) {
            upgradeLevel = Database.GetAll<BadgePercent>().Count;
        }

        var upgradeRatioData = Database.Search<BadgePercent>(upgradeLevel.ToString());
        var available = _upgrades
            .Values.Where(x => x.IsEnabled)
            .Where(x => !_upgradedBadges.Contains(x.Data))
            .OrderBy(x => x.Data.Id)
            .Select(BadgeInfo.From)
            .ToList();

        var result = new BadgeInfo[count];
        // One badge level is chosen for the whole call; result is still empty here, so nothing is
        // excluded.
        var badgeLevel = GetBadgeLevel(upgradeLevel, result.ToArray());

        for (var i = 0; i < count; i++) {
            // Candidates are badges of the chosen level plus level-0 badges, each weighted by the
            // row's entry for its RootUpgrade. A root missing from the row weighs 0 and is never
            // drawn here. Example: weights 2 and 3 give a total of 5, and a draw of 3.5 passes 2
            // and stops at 5, choosing the second.
            var total = available
                .Where(x => x.UpgradeData.Level == badgeLevel || x.UpgradeData.Level == 0)
                .Sum(x => upgradeRatioData.Badge.GetValueOrDefault(x.UpgradeData.RootUpgrade));

            var random = Random.Range(0f, total);
            var cumulativeWeight = 0f;

            foreach (var badgeInfo in available.Where(x =>
                         x.UpgradeData.Level == badgeLevel || x.UpgradeData.Level == 0)) {
                var upgrade = badgeInfo.UpgradeData;

                cumulativeWeight += upgradeRatioData.Badge.GetValueOrDefault(upgrade.RootUpgrade);
                if (cumulativeWeight > random) {
                    result[i] = badgeInfo;
                    available.Remove(badgeInfo);
                    break;
                }
            }

            // If the weighted pass chose nothing, such as when all weights are 0, any remaining
            // badge is taken uniformly, whatever its level.
            if (string.IsNullOrEmpty(result[i].UpgradeId)) {
                if (available.Count == 0) {
                    break;
                }

                var info = available[Random.Range(0, available.Count)];
                result[i] = info;
                available.Remove(info);
            }

            // Stops once the pool is empty, leaving later slots at their default value.
            if (available.Count <= 0) {
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Sums the weights only of levels with at least one enabled, unapplied, non-excluded badge,
    /// then walks the rows cumulatively. Example: rows 1:60 and 2:40 with nothing left at level 2
    /// give a total of 60, so level 1 is always returned. With no eligible level it returns -1, and
    /// the caller's filter then keeps only badges of level -1 or 0.
    /// </summary>
    int GetBadgeLevel(int upgraderLevel, BadgeInfo[] excludeBadges) {
        var levelPercent = Database.Search<BadgeLevelPercent>(upgraderLevel.ToString());

        var total = levelPercent.BadgeLevel.Where(level => _upgrades.Values.Any(x =>
                x.IsEnabled
                && x.Data.Level == int.Parse(level.Key)
                && excludeBadges.All(b => b.UpgradeId != x.Data.Id)
                && !_upgradedBadges.Contains(x.Data))
            )
            .Sum(level => level.Value);

        var random = Random.Range(0f, total);
        var cumulativeWeight = 0f;

        foreach (var level in levelPercent.BadgeLevel) {
            if (_upgrades.Values.Any(x =>
                    x.IsEnabled
                    && x.Data.Level == int.Parse(level.Key)
                    && excludeBadges.All(b => b.UpgradeId != x.Data.Id)
                    && !_upgradedBadges.Contains(x.Data))
               ) {
                cumulativeWeight += level.Value;
                // Using >= lets a draw equal to the total still pick the last eligible level.
                if (cumulativeWeight >= random) {
                    return int.Parse(level.Key);
                }
            }
        }

        return -1;
    }

    [Server]
    public void ServerApplyBadge(string badgeId) {
        // A unique badge removes the previous unique badge's type and data before being recorded,
        // and the Contains check keeps a badge from being listed twice.
        if (_upgrades.TryGetValue(badgeId, out var badge)) {
            if (badge.Data.IsUnique) {
                if (_serverUniqueBadge != null && _upgrades.TryGetValue(_serverUniqueBadge.Id, out var prev)) {
                    _upgradedTypes.Remove(prev.GetType());
                    _upgradedBadges.Remove(_serverUniqueBadge);
                }

                _serverUniqueBadge = badge.Data;
            }

            if (!_upgradedBadges.Contains(badge.Data)) {
                _upgradedBadges.Add(badge.Data);
            }

            _upgradedTypes.Add(badge.GetType());
            StatisticCollector.Collect("badgeApplied", new {
                badgeName = badgeId,
                badgeId = badge.Data.Id,
                level = Level,
                isUnique = badge.Data.IsUnique
            });
        }

        // Clients apply the badge through its spawned initializer; an id missing from _upgrades
        // makes this indexer throw KeyNotFoundException.
        RpcApplyBadge(_upgrades[badgeId].Initializer);
    }

    /// <summary>
    /// Registers a badge created elsewhere under its data Id; a duplicate Id throws from
    /// Dictionary.Add.
    /// </summary>
    public void AddBadge(Badge badge) {
        _upgrades.Add(badge.Data.Id, badge);
    }
}
