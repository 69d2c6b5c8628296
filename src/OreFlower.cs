/*
 * Ore-bearing grass that, when it dies on the server, drops ore items and gives a player attacker
 * one mining point. The drop is routed through the shared DropHandleProcessor. The callback passed
 * to it drops one ore using the ore item's trait chance.
 */
using Data.Items;
using Items;
using CyvaVan.Data;
using CyvaVan.GameLog;
using CyvaVan.Util;
using Mirror;
using Scripts.Util;
using UnityEngine;
using Utils;
using Vector2 = UnityEngine.Vector2;

public class OreFlower : Grass, IOreDropper
{
    public static readonly Processor<Entity, AttackEvent> DropHandleProcessor = new();

    [SerializeField] private float spawnRadius = 0.6f;
    
    private void Start()
    {
        LivingEntity = GetComponent<LivingEntity>();

        LivingEntity.OnServerDeadEvent -= OnClientGrassDestroyed;
        LivingEntity.OnServerDeadEvent += OnClientGrassDestroyed;
    }

    private void OnClientGrassDestroyed(AttackEvent attackEvent)
    {
        DropHandleProcessor.Process(LivingEntity, attackEvent, (_, evt) =>
        {
            Data.Items.Item item = Database.Search<Data.Items.Item>("Item_OreItem");
            // TraitChance is read as a percent, e.g. 25 becomes 0.25.
            DropOre(evt.attacker, item.TraitChance / 100f);
        });

        if (attackEvent.attacker is Player player)
        {
            GameStatistic.AddScore(player, StatisticType.Mine, 1);
        }
    }

    /// <summary>
    /// Each of the count drops is a separate single ore scattered within spawnRadius, and a trait
    /// chance above 1 is capped at 1.
    /// </summary>
    public void DropOre(Entity expTarget, float traitChance, int count = 1)
    {
        Tutorials.RewordItem reword = default;
        for (int i = 0; i < count; i++)
        {
            reword = new Tutorials.RewordItem
            {
                id = "Item_OreItem",
                count = 1,
                traitChance = traitChance >= 1 ? 1 : traitChance
            };
            NetworkSingleton<ItemManager>.Instance.DropItem(reword, transform.position, spawnRadius, null,
                ItemSpawnType.Drop);
        }
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.yellow;
        // Draws the drop radius in the editor when the object is selected.
        Gizmos.DrawWireSphere(transform.position, spawnRadius);
    }
}
