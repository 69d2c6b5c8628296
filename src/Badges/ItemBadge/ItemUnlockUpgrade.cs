/*
 * Base for badges that, when applied, switch on a named item spawner and drop copies of one item
 * around the upgrader, and switch the spawner off again when removed. Subclasses only supply the
 * ids; the spawn count comes from the badge data. The badge text is the localized name in bold,
 * enlarged rich text followed by the description, written into _badgeDescription. On a
 * BadgeRefreshEvent the server rebuilds that text and a client RPC makes every client rebuild it
 * too, but only while the badge is not yet applied.
 */
using UnityEngine;
using Mirror;
using Cysharp.Threading.Tasks;
using DataUtility;
using Data.Items;
using System;
using CyvaVan.Util.Preset;
using InGameEvent.Game;

namespace Badges.ItemBadge
{
    public abstract class ItemUnlockUpgrade : Badge
    {
        public abstract string ItemId { get; }
        protected abstract string SpawnerId { get; }

        /// <summary>
        /// Number of drops per apply, taken from the first badge parameter; the loop compares an
        /// int against this float, so 2.5 gives three drops (i = 0, 1, 2).
        /// </summary>
        protected float ItemCount => Data.Params[ 0 ];
        /// <summary>
        /// Upper bound of the random drop offset passed to RpcDrop.
        /// </summary>
        protected int Radius => 2;

        protected override void Awake()
        {
            base.Awake();
            // Paired with the Unsubscribe in OnDestroy so a destroyed badge no longer reacts to
            // refresh events.
            GameEvent<BadgeRefreshEvent>.Subscribe(OnBadgeRefresh);
        }

        void OnDestroy()
        {
            GameEvent<BadgeRefreshEvent>.Unsubscribe(OnBadgeRefresh);
        }

        void OnBadgeRefresh(BadgeRefreshEvent e)
        {
            // Only the server refreshes, and applied badges keep their current text; clients are
            // updated through the RPC below.
            if (IsApplied || NetworkServer.active == false) return;

            OnLanguageChanged();
            RpcRefreshBadge();
        }

        [ClientRpc]
        void RpcRefreshBadge()
        {
            OnLanguageChanged();
        }

        protected override void OnLanguageChanged()
        {
            // Name and description are joined with no separator; the weapon subclass inserts a
            // newline instead.
            string nameText  = "<b><size=120%>" + LanguageManager.Text(Data.NameId) + "</size></b>";
            string descriptionText = LanguageManager.Text(Data.DescriptionId);
            _badgeDescription.Value = nameText + descriptionText;
        }

        protected override void OnCmdApply()
        {
            base.OnCmdApply();
            // Sets the flag on the spawn data for SpawnerId; OnCmdRemove clears the same flag, so
            // apply and remove must stay paired.
            NetworkSingleton<BaseItemSpawner>.Instance.GetSpawnData(SpawnerId).IsEnabled = true;
            // Started without awaiting, so apply returns before any item drops.
            SpawnItemTask().Forget();
        }

        async UniTask SpawnItemTask()
        {
            // Without an upgrader or its render transform nothing drops, though the spawner stays
            // enabled.
            if (Upgrader.Instance == null || Upgrader.Instance.RenderTransform == null) return;
            // Drops are held back while timeScale is 0 and resume once time runs again.
            await UniTask.WaitUntil(() => Time.timeScale > 0);
            Data.Items.Item item = ItemId.Search<Data.Items.Item>();
            for (var i = 0; i < ItemCount; i++)
            {
                // Each copy spawns at the upgrader's position, then is tossed from its sprite
                // position toward a random point within Radius.
                Item spawnItem = item.Spawn(Upgrader.Instance.RenderTransform.position, Quaternion.identity, item.TraitChance, ItemSpawnType.Drop);
                NetworkSingleton<ItemManager>.Instance.RpcDrop(spawnItem,
                                                               spawnItem.itemSpriteTransform.position,
                                                               (Vector3)(UnityEngine.Random.insideUnitCircle * Radius),
                                                               1f,
                                                               8f);
            }
        }

        protected override void OnCmdRemove()
        {
            base.OnCmdRemove();
            NetworkSingleton<BaseItemSpawner>.Instance.GetSpawnData(SpawnerId).IsEnabled = false;
        }
    }
}
