/*
 * Spawns weapon items at a break position on the server, in one of two modes. With
 * randomRankFromBadges, Execute gathers the owned weapon-unlock badges whose weapons are in game.
 * It drops badges whose rank is disabled by DisableCommonWeapon or DisableUncommonWeapon, then
 * spawns one weapon from a RandomPick of the rest, at its looked-up rank. Otherwise it takes every
 * in-game weapon of weaponRank, optionally narrows them to weapons with owned badges, and spawns
 * between minAmount and maxAmount of them. Both paths end in SpawnSingleWeapon, which creates the
 * item, sets its rank over RPC and throws it within dropRadius.
 */
using System.Collections.Generic;
using Badges;
using CyvaVan.Data;
using Mirror;
using UnityEngine;
using ZLinq;
using ItemBadge = Badges.ItemBadge;

/// <summary>
/// 파괴되면 무기를 스폰하는 이벤트
/// </summary>
public class SpawnWeaponEvent : BreakedEvent {
    [Header("Weapon Settings")]
    [SerializeField] private Data.Weapons.WeaponRank weaponRank = Data.Weapons.WeaponRank.Common;
    /// <summary>
    /// When set, weapons spawn with trait chance 0 instead of the item's own TraitChance.
    /// </summary>
    [SerializeField] private bool spawnWithoutTrait = false;
    [SerializeField] private int minAmount = 1;
    [SerializeField] private int maxAmount = 3;
    /// <summary>
    /// Radius of the random landing offset, and of the wire sphere drawn in DrawGizmos.
    /// </summary>
    [SerializeField] private float dropRadius = 2f;
    
    [Header("Badge Filter Settings")]
    [Tooltip("해당 등급에서 보유한 뱃지의 무기만 스폰합니다. randomRankFromBadges가 false일 때만 동작합니다.")]
    [SerializeField] private bool onlySpawnBadgeWeapons = false;
    [Tooltip("전체 등급 중 보유한 뱃지의 무기를 랜덤으로 선택합니다. 이 옵션이 활성화되면 weaponRank는 무시됩니다.")]
    [SerializeField] private bool randomRankFromBadges = false;
    
    [Server]
    public override void Execute(Vector3 position, AttackEvent attackEvent) {
        // Checks again at runtime, so nothing spawns when no server is active.
        if (!NetworkServer.active) {
            return;
        }

        // 보유한 무기 뱃지에서 무작위 선택
        if (randomRankFromBadges) {
            // 디버프 뱃지 체크
            bool disableCommon = NetworkSingleton<BadgeHolder>.IsExist && NetworkSingleton<BadgeHolder>.Instance.IsApplied<DisableCommonWeapon>();
            // Without a BadgeHolder, both flags are false, but GetOwnedWeaponBadges is then empty
            // too, so the warning below fires.
            bool disableUncommon = NetworkSingleton<BadgeHolder>.IsExist && NetworkSingleton<BadgeHolder>.Instance.IsApplied<DisableUncommonWeapon>();
            
            // 스폰 가능한 무기 뱃지 필터링 (디버프 제외)
            List<ItemBadge.WeaponUnlockUpgrade> validWeaponBadges = new();
            
            // Badges are filtered by in-game status first, then by rank against the two debuff
            // flags; each badge left is a candidate.
            foreach (var badge in GetOwnedWeaponBadges()) {
                if (!IsWeaponInGame(badge.ItemId)) {
                    continue;
                }
                
                // The rank comes from whichever stat table lists this id, not from weaponRank.
                Data.Weapons.WeaponRank rank = GetWeaponRankFromItemId(badge.ItemId);
                
                // 디버프 체크
                if (disableCommon && rank == Data.Weapons.WeaponRank.Common) {
                    continue;
                }
                
                if (disableUncommon && rank == Data.Weapons.WeaponRank.Uncommon) {
                    continue;
                }
                
                validWeaponBadges.Add(badge);
            }
            
            if (validWeaponBadges.Count == 0) {
                Debug.LogWarning("[SpawnWeaponEvent] 스폰 가능한 무기 뱃지가 없습니다. 스폰을 취소합니다.", this);
                return;
            }
            
            // 무작위로 뱃지를 선택하여 해당 무기 스폰
            var selectedBadge = validWeaponBadges.RandomPick();
            // The rank is looked up again for the chosen badge and passed on, so the spawned
            // weapon is set to it.
            Data.Weapons.WeaponRank actualRank = GetWeaponRankFromItemId(selectedBadge.ItemId);
            
            SpawnSingleWeapon(position, selectedBadge.ItemId, actualRank);
            return; // randomRankFromBadges 모드에서는 단일 무기만 스폰
        }

        // 스폰할 무기 목록 준비 (특정 등급)
        Data.Weapons.WeaponRank actualWeaponRank = weaponRank;
        // This is null for a rank with no case in GetWeaponStatsByRank and empty when none of its
        // weapons is in game; either ends the spawn.
        RankWeaponStat[] weaponStats = GetWeaponStatsByRank(actualWeaponRank);
        
        if (weaponStats == null || weaponStats.Length == 0) {
            Debug.LogError($"[SpawnWeaponEvent] {actualWeaponRank} 랭크의 무기를 찾을 수 없습니다.", this);
            return;
        }

        // 뱃지 필터링
        if (onlySpawnBadgeWeapons) {
            // Debuff badges are not consulted here; only ownership narrows the list.
            List<ItemBadge.WeaponUnlockUpgrade> ownedWeaponBadges = GetOwnedWeaponBadges();

            if (ownedWeaponBadges.Count == 0) {
                Debug.LogWarning("[SpawnWeaponEvent] 보유한 무기 뱃지가 없습니다. 스폰을 취소합니다.", this);
                return;
            }

            // 무기 뱃지에서 ItemId 추출
            string[] ownedWeaponItemIds = ownedWeaponBadges
                .Select(badge => badge.ItemId)
                .ToArray()
                ;

            // 보유한 뱃지의 무기만 필터링
            weaponStats = weaponStats.Where(stat => ownedWeaponItemIds.Contains(stat.Id))
                .ToArray()
                ;

            // Empty when owned badges exist but none of them is for a weapon of this rank.
            if (weaponStats.Length == 0) {
                Debug.LogWarning($"[SpawnWeaponEvent] {actualWeaponRank} 랭크에서 보유한 무기 뱃지가 없습니다. 스폰을 취소합니다.", this);
                return;
            }
        }

        // 랜덤 개수로 스폰
        int spawnAmount = Random.Range(minAmount, maxAmount + 1);
        
        // Random.Range with ints excludes its upper bound, hence maxAmount + 1 above: with bounds
        // 1 and 3, the count is 1, 2 or 3. Each pass picks from the same array, so one weapon can
        // spawn more than once.
        for (int i = 0; i < spawnAmount; i++) {
            // 필터링된 무기 중 무작위 선택
            var selectedWeaponStat = weaponStats.RandomPick();
            
            // In this mode, every weapon is given weaponRank.
            SpawnSingleWeapon(position, selectedWeaponStat.Id, actualWeaponRank);
        }
    }

    /// <summary>
    /// 단일 무기 스폰 처리 (공통 로직)
    /// </summary>
    private void SpawnSingleWeapon(Vector3 position, string weaponItemId, Data.Weapons.WeaponRank rank) {
        // The search result is used without a check, so the id must exist in the item table; the
        // ids here come from weapon stats or badges.
        var item = Database.Search<Data.Items.Item>(weaponItemId);
        var traitChance = spawnWithoutTrait ? 0f : item.TraitChance;
        
        Item spawnedItem = item.Spawn(position, Quaternion.identity, traitChance);
        // IsGrounded is cleared before the drop RPC launches the item.
        spawnedItem.IsGrounded = false;
        
        // NetworkWeapon 컴포넌트로 rank 변경
        if (spawnedItem.TryGetComponent(out NetworkWeapon networkWeapon)) {
            // Items without NetworkWeapon still drop, just without the rank call.
            networkWeapon.RpcSetRank(rank);
        } else {
            Debug.LogWarning($"[SpawnWeaponEvent] {item.Id}는 NetworkWeapon 컴포넌트가 없습니다.", this);
        }
        
        // 회전하면서 멀리 떨어지도록
        var offset = Random.insideUnitCircle * dropRadius;

        // insideUnitCircle gives a point within radius 1, so the offset lies within dropRadius;
        // the item is thrown from position with height 1 and speed 8.
        ItemManager.Instance.RpcDrop(
            spawnedItem,
            position,
            offset,
            height: 1f,
            speed: 8f
        );
    }

    /// <summary>
    /// 플레이어가 보유한 무기 뱃지만 필터링해서 반환
    /// </summary>
    private List<ItemBadge.WeaponUnlockUpgrade> GetOwnedWeaponBadges() {
        // Returns an empty list rather than null, so callers can test Count.
        if (!NetworkSingleton<BadgeHolder>.IsExist) {
            return new();
        }

        var upgradedBadges = NetworkSingleton<BadgeHolder>.Instance.GetUpgradedBadges();
        List<ItemBadge.WeaponUnlockUpgrade> result = new();

        // Each upgraded badge is resolved to its status object, and only the WeaponUnlockUpgrade
        // ones are kept.
        foreach (var badge in upgradedBadges) {
            var badgeStatus = NetworkSingleton<BadgeHolder>.Instance.GetBadge(badge);

            // WeaponUnlockUpgrade 타입만 필터링
            if (badgeStatus is ItemBadge.WeaponUnlockUpgrade weaponBadge) {
                result.Add(weaponBadge);
            }
        }

        return result;
    }
    
    /// <summary>
    /// ItemId로부터 해당 무기의 등급 찾기
    /// </summary>
    private Data.Weapons.WeaponRank GetWeaponRankFromItemId(string itemId) {
        // 각 등급별로 확인
        if (Database.GetAll<Data.Weapons.CommonWeaponStat>().Any(x => x.Id == itemId))
            return Data.Weapons.WeaponRank.Common;
        
        // Tables are checked from Common through DarkLegend and the first match wins, so an id
        // listed in two tables gets the rank checked earlier.
        if (Database.GetAll<Data.Weapons.UncommonWeaponStat>().Any(x => x.Id == itemId))
            return Data.Weapons.WeaponRank.Uncommon;
        
        if (Database.GetAll<Data.Weapons.RareWeaponStat>().Any(x => x.Id == itemId))
            return Data.Weapons.WeaponRank.Rare;
        
        if (Database.GetAll<Data.Weapons.EpicWeaponStat>().Any(x => x.Id == itemId))
            return Data.Weapons.WeaponRank.Epic;
        
        if (Database.GetAll<Data.Weapons.LegendaryWeaponStat>().Any(x => x.Id == itemId))
            return Data.Weapons.WeaponRank.Legendary;
        
        if (Database.GetAll<Data.Weapons.MysticWeaponStat>().Any(x => x.Id == itemId))
            return Data.Weapons.WeaponRank.Mystic;
        
        if (Database.GetAll<Data.Weapons.DarkLegendWeaponStat>().Any(x => x.Id == itemId))
            return Data.Weapons.WeaponRank.DarkLegend;
        
        // 찾지 못하면 기본값 Common
        Debug.LogWarning($"[SpawnWeaponEvent] {itemId}의 무기 등급을 찾을 수 없습니다. Common으로 설정합니다.");
        // Unknown ids fall back to Common after the warning, so spawning continues.
        return Data.Weapons.WeaponRank.Common;
    }

    /// <summary>
    /// 무기 등급에 따라 해당 등급의 모든 무기 통계 데이터 반환 (isInGame이 true인 무기만)
    /// </summary>
    private RankWeaponStat[] GetWeaponStatsByRank(Data.Weapons.WeaponRank rank) {
        // Each case filters its table through IsWeaponInGame into a new array; a rank without a
        // case yields null, which Execute treats as an error.
        return rank switch {
            Data.Weapons.WeaponRank.Common => Database.GetAll<Data.Weapons.CommonWeaponStat>()
                .Where(x => IsWeaponInGame(x.Id))
                .ToArray(),
            Data.Weapons.WeaponRank.Uncommon => Database.GetAll<Data.Weapons.UncommonWeaponStat>()
                .Where(x => IsWeaponInGame(x.Id))
                .ToArray(),
            Data.Weapons.WeaponRank.Rare => Database.GetAll<Data.Weapons.RareWeaponStat>()
                .Where(x => IsWeaponInGame(x.Id))
                .ToArray(),
            Data.Weapons.WeaponRank.Epic => Database.GetAll<Data.Weapons.EpicWeaponStat>()
                .Where(x => IsWeaponInGame(x.Id))
                .ToArray(),
            Data.Weapons.WeaponRank.Legendary => Database.GetAll<Data.Weapons.LegendaryWeaponStat>()
                .Where(x => IsWeaponInGame(x.Id))
                .ToArray(),
            Data.Weapons.WeaponRank.Mystic => Database.GetAll<Data.Weapons.MysticWeaponStat>()
                .Where(x => IsWeaponInGame(x.Id))
                .ToArray(),
            Data.Weapons.WeaponRank.DarkLegend => Database.GetAll<Data.Weapons.DarkLegendWeaponStat>()
                .Where(x => IsWeaponInGame(x.Id))
                .ToArray(),
            _ => null
        };
    }
    
    /// <summary>
    /// 무기가 게임 내에서 사용 가능한지 확인 (isInGame 체크)
    /// </summary>
    private static bool IsWeaponInGame(string weaponId) {
        // An id missing from the Weapon table counts as not in game, since && stops before
        // IsInGame is read.
        return Database.TrySearch<Data.Weapons.Weapon>(weaponId, out var weapon) && 
               weapon.IsInGame;
    }

    /// <summary>
    /// Editor에서 스폰 위치를 시각화
    /// </summary>
    public override void DrawGizmos(Vector3 position) {
        // The colour follows weaponRank even when randomRankFromBadges leaves it unused at
        // runtime; alpha 0.5 keeps the sphere translucent.
        base.DrawGizmos(position);
        
        // 무기 등급별 색상
        Color weaponGizmoColor = weaponRank switch {
            Data.Weapons.WeaponRank.Common => new Color(0.8f, 0.8f, 0.8f, 0.5f),      // 회색
            Data.Weapons.WeaponRank.Uncommon => new Color(0.2f, 1f, 0.2f, 0.5f),    // 초록색
            Data.Weapons.WeaponRank.Rare => new Color(0.2f, 0.5f, 1f, 0.5f),     // 파란색
            Data.Weapons.WeaponRank.Epic => new Color(0.8f, 0.2f, 1f, 0.5f),     // 보라색
            Data.Weapons.WeaponRank.Legendary => new Color(1f, 0.8f, 0.2f, 0.5f),     // 금색
            Data.Weapons.WeaponRank.Mystic => new Color(1f, 0.2f, 0.5f, 0.5f),     // 핑크색
            Data.Weapons.WeaponRank.DarkLegend => new Color(0.2f, 0.2f, 0.2f, 0.5f),     // 검은색
            _ => Color.yellow
        };
        
        Gizmos.color = weaponGizmoColor;
        Gizmos.DrawWireSphere(position, dropRadius);
    }
}

/// <summary>
/// System.Serializable lets Unity serialize this struct inside components; the constructor takes
/// its three fields in the order itemId, itemTrait, spawnRatio.
/// </summary>
[System.Serializable]
public struct SpawnItem {
    public string itemId;
    public string itemTrait;
    public int spawnRatio;

    public SpawnItem(string itemId, string itemTrait, int spawnRatio) {
        this.itemId = itemId;
        this.spawnRatio = spawnRatio;
        this.itemTrait = itemTrait;
    }
}
