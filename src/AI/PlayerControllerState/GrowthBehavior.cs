using System.Collections.Generic;
using UnityEngine;
using ZLinq;
using Data;
using Data.Traits;
using Traits;

namespace AI.PlayerControllerState
{
    /// <summary>
    /// 플레이어 성장(Growth) 상호작용을 수행하는 상태입니다.
    /// 일반/계획적인 성장(grow/planned)을 모두 처리합니다.
    /// </summary>
    public class GrowthBehavior : BaseAIBehavior
    {
        /// <summary>
        /// The four values combine two independent switches: Aggressive/Cautious decides whether
        /// unwanted trait items are thrown to the king, and Random/Planned decides whether tag
        /// filtering and rank-weighted picking apply.
        /// </summary>
        public enum GrowthType
        {
            AggressiveRandom,   // 공격적 랜덤 성장
            CautiousRandom,     // 조심스러운 랜덤 성장
            AggressivePlanned,  // 공격적 계획 성장
            CautiousPlanned     // 조심스러운 계획 성장
        }

        private readonly GrowthType _growthType;

        // 자주 사용되는 액션 캐싱 (GC 방지)
        private readonly MoveToEntityAction _moveToEntityAction;
        private readonly PickupItemAction _pickupItemAction;
        private readonly EatAction _eatAction;

        // 성장으로 얻을 수 없는(또는 필요 없는) 아이템 목록
        // 한 번 거절한 아이템은 아예 줍지 않고 패스하도록 합니다.
        private readonly HashSet<Item> _rejectedItems;

        public GrowthBehavior(GrowthType growthType)
            : base(isAggressive: growthType == GrowthType.AggressiveRandom || growthType == GrowthType.AggressivePlanned)
        {
            _growthType = growthType;
            _moveToEntityAction = new MoveToEntityAction();
            _pickupItemAction = new PickupItemAction();
            _eatAction = new EatAction();
            _rejectedItems = new HashSet<Item>();
        }

        public override void OnUpdate()
        {
            base.OnUpdate();

            // 행동이 없거나 끝났다면 다음 행동 결정
            if (CurrentAction == null || CurrentAction.IsFinished)
            {
                DetermineNextAction();
            }
        }

        /// <summary>
        /// 현재 플레이어가 보유한 영구 특성의 태그(계열군)를 해시셋으로 추출합니다.
        /// 계획적 성장(Planned)에서 동일 계열 획득을 체크하기 위해 사용됩니다.
        /// </summary>
        private static HashSet<TraitTag> GetCurrentTags(Player player)
        {
            HashSet<TraitTag> tags = new HashSet<TraitTag>();
            foreach (var t in player.TraitHolder.PermanentTraits)
            {
                // Traits tagged None are left out, so a player whose traits all have the None tag
                // gets an empty set. Planned filtering then rejects every tagged item.
                if (t.Data.Tag != TraitTag.None)
                {
                    tags.Add(t.Data.Tag);
                }
            }
            return tags;
        }

        /// <summary>
        /// 이 성장 타입과 현재 보유 특성 수가 주어졌을 때, 다음에 수행할 행동을 결정합니다.
        /// 1. 들고 있는 아이템을 섭취하거나, 버리거나, (공격적 타입이면) 킹에게 던지기
        /// 2. 주변의 특성 아이템을 찾아 줍기
        /// </summary>
        private void DetermineNextAction()
        {
            Player player = Controller.PlayerController.Player;
            Vector3 currentPos = player.transform.position;

            // 현재 영구 특성 보유 개수
            int permanentTraitCount = player.TraitHolder.GetTraitCount(TraitType.Permanent);
            bool isFull = permanentTraitCount >= player.TraitHolder.MaxTraitCount;

            bool isPlanned = _growthType == GrowthType.AggressivePlanned || _growthType == GrowthType.CautiousPlanned;
            bool isAggressive = _growthType == GrowthType.AggressiveRandom || _growthType == GrowthType.AggressivePlanned;

            HashSet<TraitTag> allowedTags = null;
            // The tag filter only applies from the second permanent trait onwards. With zero or
            // one trait a planned grower accepts any family, so its first pick sets the family it
            // will follow.
            if (isPlanned && permanentTraitCount >= 2)
            {
                allowedTags = GetCurrentTags(player);
            }

            // 특성이 붙지 않은 포션 먼저 핸들링
            // 포션은 획득 시 사라지므로 매칭보다 먼저 검사
            if (player.ItemHolder.IsHoldingItem && !player.ItemHolder.HoldingItem.IsHaveTrait && player.ItemHolder.HoldingItem.Type.HasFlagNonAlloc(ItemType.Potion))
            {
                Item potionItem = player.ItemHolder.HoldingItem;
                // Potions are eaten only below 90% health. For example, with MaxHealth 100 it eats
                // at 89 and rejects and drops at 90.
                if (potionItem.IsEatable && player.Health < player.Stat.MaxHealth.Value * 0.9f)
                {
                    _eatAction.SetAIController(Controller);
                    ChangeAction(_eatAction);
                    return;
                }
                else
                {
                    // 체력이 가득찼거나 먹을 수 없다면
                    _rejectedItems.Add(potionItem);

                    if (!player.State.HasState(PlayerState.Production))
                    {
                        player.ItemHolderController.Drop();
                    }
                    ChangeAction(null);
                    return;
                }
            }

            // 특성이 있는 아이템을 들고 있다면 유지 여부를 판단
            if (player.ItemHolder.IsHoldingItem && player.ItemHolder.HoldingItem.IsHaveTrait)
            {
                Item held = player.ItemHolder.HoldingItem;
                bool canEvolveCurrent = false;
                bool containsDarkTrait = false;
                bool containsMaxRankTrait = false;

                if (held.IsHaveTrait)
                {
                    var th = player.TraitHolder;
                    foreach (var t in held.TraitInitializers.Where(t => t && t.Trait))
                    {
                        if (!canEvolveCurrent && th.IsCanEvolution(t.Trait.Data)) canEvolveCurrent = true;
                        if (!containsDarkTrait && t.Trait is DarkTrait) containsDarkTrait = true;
                        if (!containsMaxRankTrait && t.Trait.Data.Rank == Data.Rank.King) containsMaxRankTrait = true;
                    }
                }

                // Keeping requires a free permanent slot, or that the item can evolve an existing
                // trait even when the slots are full.
                bool shouldKeep = held.IsEatable && (!isFull || canEvolveCurrent);

                // High-rank weapons are dropped here even when otherwise worth keeping. Because
                // shouldKeep becomes false, the later checks in this branch do nothing.
                if (shouldKeep && CyvaVan.Data.Database.TrySearch<Data.Weapons.Weapon>(held.id, out var weapon) && weapon.Rank.HasAnyFlag(Data.Weapons.WeaponRank.HighRank))
                {
                    shouldKeep = false;
                    _rejectedItems.Add(held);
                    if (!player.State.HasState(PlayerState.Production))
                    {
                        held.Drop();
                    }
                }

                // 만약 다른 유저 중에 '현재 특성으로 진화 가능'한 특성을 가진 유저가 있다면 획득 중단
                if (shouldKeep && held.IsHaveTrait)
                {
                    bool otherCanEvolveCurrent = false;
                    foreach (var poc in PlayerManager.Players)
                    {
                        if (!poc || !poc.Player || poc.Player == player || !poc.Player.TraitHolder) continue;

                        foreach (var t in held.TraitInitializers.Where(t => t && t.Trait))
                        {
                            if (poc.Player.TraitHolder.IsCanEvolution(t.Trait.Data))
                            {
                                otherCanEvolveCurrent = true;
                                break;
                            }
                        }
                        if (otherCanEvolveCurrent) break;
                    }

                    // The item is given up only when another player could evolve with it and this
                    // player could not. If both could, this player keeps it.
                    if (otherCanEvolveCurrent && !canEvolveCurrent)
                    {
                        shouldKeep = false;
                    }

                    // 다크 트레잇 또는 King 랭크(최고 등급) 특성은 줍지 않음!
                    if (containsDarkTrait || containsMaxRankTrait)
                    {
                        shouldKeep = false;
                        _rejectedItems.Add(held);
                        if (!player.State.HasState(PlayerState.Production))
                        {
                            held.Drop();
                        }
                    }

                    // 계획적 성장: 계열군(Tag) 필터 체크
                    if (shouldKeep && allowedTags != null)
                    {
                        // Only the first trait initializer is checked for the tag. If that entry
                        // or its trait is null, the filter lets the item through here, whereas
                        // FindNearestTraitItem skips it.
                        var trait = held.TraitInitializers[0]?.Trait?.Data;
                        if (trait != null && (trait.Tag == TraitTag.None || !allowedTags.Contains(trait.Tag)))
                        {
                            shouldKeep = false;
                            _rejectedItems.Add(held);
                            if (!player.State.HasState(PlayerState.Production))
                            {
                                held.Drop();
                            }
                        }
                    }
                }

                if (shouldKeep)
                {
                    // 계획적 성장이 아니거나 특성이 2개 미만인 경우, 킹의 시야 밖이라면
                    if ((!isPlanned || permanentTraitCount < 2) && !IsInKingSightRange())
                    {
                        // 킹의 시야 밖이라면, 시야(안전지대) 내부로 이동
                        if (CurrentAction is IExit exit)
                        {
                            // The current action is exited and cleared by hand, because movement
                            // here goes straight through the destination tracker rather than an
                            // action.
                            exit.OnExit();
                        }

                        CurrentAction = null;

                        Vector2 safeCenter = Define.MainCam != null ? (Vector2)Define.MainCam.transform.position : (Vector2)currentPos;

                        // 목적지가 없거나 시야 중앙에서 벗어나 있다면 중앙으로 목적지 갱신
                        if (!Controller.DestinationTracker.HasDirectDestination || Vector2.SqrMagnitude((Vector2)Controller.DestinationTracker.DirectDestination - safeCenter) > 4f)
                        {
                            Controller.DestinationTracker.SetDestination(safeCenter);
                        }
                        return;
                    }
                    else
                    {
                        // 킹의 시야 내라면 섭취
                        _eatAction.SetAIController(Controller);
                        ChangeAction(_eatAction);
                        return;
                    }
                }

                // 공격적 타입: 필요 없는 특성 아이템은 킹에게 던져줌
                if (isAggressive)
                {
                    // This takes the first king in the player list, excluding itself. If the bot
                    // itself is the only king, the item is rejected and dropped instead.
                    Player kingPlayer = null;
                    foreach (var poc in PlayerManager.Players)
                    {
                        if (poc == null || poc.Player == null || !poc.Player.IsKing || poc.Player == player) continue;

                        kingPlayer = poc.Player;
                        break;
                    }

                    if (kingPlayer != null)
                    {
                        // Unlike the cached actions, a new throw action is allocated on every
                        // throw.
                        ThrowToPlayerAction throwAction = new ThrowToPlayerAction();
                        throwAction.SetAIController(Controller);
                        throwAction.Initialize(kingPlayer);
                        ChangeAction(throwAction);
                        return;
                    }

                    _rejectedItems.Add(held);
                    if (!player.State.HasState(PlayerState.Production))
                    {
                        player.ItemHolderController.Drop();
                    }
                    ChangeAction(null);
                    return;
                }

                _rejectedItems.Add(held);
                if (!player.State.HasState(PlayerState.Production))
                {
                    player.ItemHolderController.Drop();
                }
                ChangeAction(null);
                return;
            }

            // 주변 아이템 탐색 로직
            float searchRange = SearchRange;
            Item? target = FindNearestTraitItem(currentPos, searchRange, allowedTags, isPlanned, permanentTraitCount, player, isFull, _rejectedItems);

            // The behaviour finishes only when it is full and finds nothing. When not full and
            // there is no target, it idles with a null action and searches again on the next
            // update.
            if (target == null && isFull)
            {
                // 특성이 가득 찼고 주울 아이템도 없음 -> 바로 종료
                IsCompleted = true;
                return;
            }

            if (target != null)
            {
                // The 1.5 unit pickup range matches the stop distance given to the move action, so
                // arriving leads to a pickup on the next decision.
                if (Vector2.Distance(currentPos, target.transform.position) <= 1.5f)
                {
                    _pickupItemAction.Initialize(target);
                    ChangeAction(_pickupItemAction);
                }
                else
                {
                    _moveToEntityAction.Initialize(target.transform, 1.5f, false);
                    ChangeAction(_moveToEntityAction);
                }
            }
            else
            {
                ChangeAction(null);
            }
        }

        /// <summary>
        /// 플레이어가 현재 킹의 시야 범위 내에 있는지 확인
        /// </summary>
        private bool IsInKingSightRange()
        {
            Camera cam = Define.MainCam;
            // If there is no camera, the player is treated as in sight, so eating is never
            // blocked.
            if (cam == null) return true;

            Vector2 camPos = cam.transform.position;
            Vector2 playerPos = Controller.PlayerController.Player.transform.position;

            // A 2 unit margin is taken off each half-extent. For example, orthographicSize 5 with
            // aspect 1.6 gives half-height 3 and half-width 6.
            float camHalfHeight = cam.orthographicSize - 2f;
            float camHalfWidth = cam.orthographicSize * cam.aspect - 2f;

            // 만약 카메라 크기가 2f보다 작아 계산이 0 이하가 된다면, 무조건 시야 내에 있다고 판정
            if (camHalfHeight <= 0f || camHalfWidth <= 0f) return true;

            return Mathf.Abs(playerPos.x - camPos.x) <= camHalfWidth
                && Mathf.Abs(playerPos.y - camPos.y) <= camHalfHeight;
        }

        /// <summary>
        /// 주변에서 유효한 Trait Item을 찾되, 아직 버리지 않은 '좋은 후보'를 찾습니다.
        /// </summary>
        private static Item? FindNearestTraitItem(Vector3 center, float radius, HashSet<TraitTag> allowedTags, bool isPlanned, int currentTraitCount, Player player, bool isFull, HashSet<Item> rejectedItems)
        {
            Item? bestTarget = null;
            float bestScore = -1f;

            foreach (var item in ItemManager.Items)
            {
                if (item == null || !item.gameObject.activeInHierarchy) continue;
                if (!item.IsCanPickUp || !item.IsGrounded) continue;
                if (item.Type.HasFlagNonAlloc(ItemType.Player)) continue;
                if (item.Type.HasFlagNonAlloc(ItemType.Box)) continue;

                // 먹을 수 없는 아이템은 제외
                if (!item.IsEatable) continue;

                // 폭탄 타입은 특성을 부여해줘도 획득하지 않음
                bool isPotion = item.Type.HasFlagNonAlloc(ItemType.Potion);
                bool isExplosive = item.Type.HasFlagNonAlloc(ItemType.Explosive);

                // 즉시 발동형(Instant) 특성은 유효한 특성으로 치지 않음
                bool containsValidTrait = item.TraitInitializers.Count(x => x && x.Trait != null && (x.Trait.Data.Rank & Data.Rank.Instant) == 0) > 0;
                bool isOreItem = item.Data.Id == "Item_OreItem";

                if (!containsValidTrait && isOreItem) continue; // 광석이지만 유효한 특성이 없다면 스킵

                if (containsValidTrait || isPotion)
                {
                    // 1. 폭탄은 배제 (광석은 허용)
                    if (isExplosive || (!containsValidTrait && isOreItem))
                        continue;

                    // 체력이 찬 상태(90% 이상)라면 포션은 채집하지 않음
                    if (isPotion && player.Health >= player.Stat.MaxHealth.Value * 0.9f)
                        continue;

                    // 현재 진화 가능한 특성을 포함하는지 여부
                    bool isEvolvableCurrently = false;
                    foreach (var traitInit in item.TraitInitializers.Where(t => t && t.Trait))
                    {
                        if (player.TraitHolder.IsCanEvolution(traitInit.Trait.Data))
                        {
                            isEvolvableCurrently = true;
                            break;
                        }
                    }

                    // 2. isFull 상태일 때를 체크 (진화 가능 여부 검사)
                    if (isFull && containsValidTrait && !isEvolvableCurrently)
                    {
                        continue;
                    }

                    // The rejection check comes after the cheap filters but before scoring. Its
                    // removal happens even if later filters then skip the item.
                    if (rejectedItems.Contains(item))
                    {
                        // 거절 목록에 있어도 AI가 아닌 플레이어가 마지막으로 들었던 아이템이라면 다시 시도
                        if (item.PrevHolder == null) continue;
                        if (!(item.PrevHolder.CurrentEntity is Player pl) || pl.PlayerController.PlayerType == PlayerType.AI)
                        {
                            continue;
                        }
                        rejectedItems.Remove(item);
                    }

                    // 계획적 성장에서는 특성이 없는 포션은 줍지 않음
                    if (isPlanned && !containsValidTrait) continue;

                    // 계획적 성장: 계열군(Tag) 필터 체크
                    if (currentTraitCount >= 2 && allowedTags != null)
                    {
                        var trait = item.TraitInitializers[0]?.Trait?.Data;
                        if (trait == null || trait.Tag == TraitTag.None || !allowedTags.Contains(trait.Tag))
                        {
                            continue; // 허용된 계열군이 아니면 스킵
                        }
                    }

                    float distSqr = (item.transform.position - center).sqrMagnitude;

                    if (distSqr <= radius * radius)
                    {
                        // 점수가 높을수록 좋음 (거리 기반)
                        float score = 1000f - distSqr;

                        // 계획적(Planned) 성장에서는 특성 등급이 높을수록 우선순위를 높임
                        if (isPlanned && containsValidTrait)
                        {
                            Rank rank = item.TraitInitializers[0]?.Trait?.Data.Rank ?? Rank.Common;

                            // 등급에 비례한 가중치 추가
                            score += ((int)rank) * 1000f;
                        }

                        if (score > bestScore)
                        {
                            bestTarget = item;
                            bestScore = score;
                        }
                    }
                }
            }

            return bestTarget;
        }

        public override void OnDrawGizmos()
        {
            base.OnDrawGizmos();
        }
    }
}
