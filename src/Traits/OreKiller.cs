/*
 * When the owning player kills an enemy on the server, a luck roll may shout a text at the corpse,
 * add one mine statistic point and throw an ore item within Range. The death-event subscription is
 * added on apply and removed on remove.
 */
using Data.Items;
using Floor;
using CyvaVan.Data;
using CyvaVan.Util;
using CyvaVan.Util.Event;
using CyvaVan.Util.Preset;
using CyvaVan.Util.Singleton;
using Mirror;
using Utils;
using UnityEngine;

namespace Traits
{
    public class OreKiller : Trait
    {
        private float Chance => Data.Params[0];
        private float Range => Data.Params[1];

        protected override void OnCmdApply()
        {
            GameEvent.Subscribe<InGameEvent.LivingEntity.DeathEvent>(OnDeath);
        }

        private void OnDeath(InGameEvent.LivingEntity.DeathEvent deathEvent)
        {
            // Spawning items and sending RPCs are server work, so the handler does nothing where
            // the server is not active.
            if (!NetworkServer.active)
                return;

            if (Player == null)
                return;
            if (deathEvent.Attacker == null)
                return;

            if (deathEvent.Attacker != Player) return;

            // The luck roll comes before the enemy-type check, so a roll is taken even for kills
            // that then fail it.
            if (!Player.Stat.IsLucky(Player,Chance))
                return;

            var target = deathEvent.Target;
            if (!EntityType.Enemy.HasFlagNonAlloc(target.Data.EntityType)) return;
            this.TriggerActivateTraitServer();
            NetworkSingleton<NPCTextManager>.Instance.CreateNPCText(target.CenterPos, new LanguageNetworkString("Script_OreSpawn"), 2, NPCTextType.Shout);
            GameStatistic.AddScore(Player, StatisticType.Mine, 1f);
            var item = ItemDataExtension.Spawn(Database.Search<Data.Items.Item>("Item_OreItem"), target.CenterPos, Quaternion.identity, float.NaN, ItemSpawnType.Trait);
            // The item is marked not grounded before RpcDrop throws it from its sprite position by
            // a random offset scaled by Range.
            item.IsGrounded = false;
            NetworkSingleton<ItemManager>.Instance.RpcDrop(item, item.itemSpriteTransform.position,Random.insideUnitCircle * Range);
        }

        protected override void OnCmdRemove()
        {
            GameEvent.Unsubscribe<InGameEvent.LivingEntity.DeathEvent>(OnDeath);
        }
    }
}
