/*
 * Specializes the item-unlock badge for items whose badge text comes from the item's trait rather
 * than from the badge data. It also adds SpawnAsync, which fires a random, day-dependent number of
 * spawns from a named spawner, spaced 0.1 s apart.
 */
using UnityEngine;
using Cysharp.Threading.Tasks;
using DataUtility;
using Data.Items;
using Data.Traits;

namespace Badges.ItemBadge
{
    public abstract class WeaponUnlockUpgrade : ItemUnlockUpgrade
    {
        protected override void OnLanguageChanged()
        {
            // Looks up the item by ItemId, then its trait, whose name and description are shown.
            Data.Items.Item item = ItemId.Search<Data.Items.Item>();
            Trait trait = (item?.TraitId).Search<Trait>();
            string nameText  = "<b><size=120%>" + LanguageManager.Text(trait.NameId) + "</size></b>";
            string descriptionText = LanguageManager.Text(trait.DescriptionId);
            // Unlike the base class, a newline separates the name from the description.
            _badgeDescription.Value = nameText + "\n" + descriptionText;
        }

        protected async UniTask SpawnAsync(string id)
        {
            BaseItemSpawner.SpawnData spawnData = NetworkSingleton<BaseItemSpawner>.Instance.GetSpawnData(id);

            // Tier is DayCount + 1 when a DayCycleManager exists, else 1; e.g. DayCount 2 gives
            // tier 3, looked up as the string "3".
            int dayTier = (NetworkSingleton<DayCycleManager>.IsExist) ? NetworkSingleton<DayCycleManager>.Instance.DayCount + 1 : 1;
                Vector2 ratio = dayTier.ToString().Search<Data.SpawnerRatio>().Spawner[id];
                float minRange = ratio.x;
                float maxRange = ratio.y;

            // Float range, so the loop rounds up: 2.3 gives three spawns (i = 0, 1, 2).
            float spawnCount = UnityEngine.Random.Range(minRange, maxRange);
            for (int i = 0; i < spawnCount; i++)
            {
                // Stops early if the spawner disappears during one of the waits.
                if (!NetworkSingleton<BaseItemSpawner>.IsExist) return;
                NetworkSingleton<BaseItemSpawner>.Instance.Spawn(spawnData, spawnData.Prefab);
                await UniTask.WaitForSeconds(0.1f);
            }
        }
    }
}
