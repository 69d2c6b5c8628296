/*
 * Statue item that, when picked up on the server, shows the badge selection UI matching its
 * inspector category and releases itself to the network pool; only the server-side instance is
 * interactable.
 */
using System;
using Data.Badges;
using UnityEngine;

namespace _02.Scripts.Entity.Item
{
    /// <summary>
    /// 동상 아이템
    /// </summary>
    public class StatueItemEvent : ItemEventBehaviour
    {

        [SerializeField]
        private BadgeCategory cardSetType;

        // ItemEvent에서 이벤트를 구독하고 있으니 유념해서 코딩..
        public override void OnStartClient()
        {
            base.OnStartClient();
            Item.IsInteractable = isServer;
        }

        protected override void OnPickup(object sender, ItemEventArgs e)
        {
            if (!isServer) return;

            var key = Ulid.NewUlid();
            // A fresh key is made per pickup. Blessing opens the angel badge UI and Trial the
            // devil stigma UI. Normal and Curse show nothing but still release. GreatBlessing or
            // any other value throws before the release, so the statue stays.
            switch (cardSetType)
            {
                case BadgeCategory.Blessing:
                    NetworkSingleton<AngelBadgeSelectUI>.Instance.RpcShowUI(key);
                    break;
                case BadgeCategory.Trial:
                    NetworkSingleton<DevilStigmaSelectUI>.Instance.RpcShowUI(key);
                    break;
                case BadgeCategory.Normal:
                case BadgeCategory.Curse:
                    break;
                case BadgeCategory.GreatBlessing:
                default:
                    throw new InvalidOperationException();
            }
                
            NetworkPoolManager.Release(this);
        }
    }
}
