/*
 * Returns the first active item collector inside the world bounds whose session still needs a
 * positive amount of the given item id, or null.
 */
using UnityEngine;
using Mirror;
using ObservableCollections;
using R3;
using UnityEngine.AI;
using ZLinq;


namespace AI.PlayerControllerState
{
    public static class PutResourceState
    {
        #region 아이템 상호작용

        /// <summary>
        /// 특정 아이템이 필요한 자동화 설비를 찾습니다.
        /// </summary>
        public static ItemDetector.ItemCollector AvailableItemCollector(string itemId)
        {
            // 활성화된 모든 ItemCollector 조회
            var activeItemCollectors = ItemDetector.ItemCollector.ActivatedItemCollectors;

            foreach (var collector in activeItemCollectors)
            {
                // Collectors outside the world bounds, with zero margin, are skipped.
                if (!WorldBound.IsIn((Vector2)collector.transform.position, 0f)) continue;

                var neededItems = collector.Session.NeededItems;
                foreach (var itemStack in neededItems)
                {
                    // A stack with zero amount no longer counts as needed.
                    if (itemStack.Amount > 0 && itemStack.Id == itemId)
                    {
                        return collector;
                    }
                }
            }

            // Also reached when no collectors are active.
            return null;
        }

        #endregion
    }
}
