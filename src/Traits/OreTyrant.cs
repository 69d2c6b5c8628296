/*
 * Each time the owner eats an ore item on the server, adds a max-health modifier of Params[0] and
 * asks clients to show a grow effect at the player's center.
 */
using CyvaVan.Util;
using CyvaVan.Util.Singleton;
using Mirror;
using UnityEngine;

namespace Traits
{
    public class OreTyrant : Trait
    {
        private readonly LazyAddressable<GameObject> _growEffect = new("GrowEffect");

        private float MaxHealthIncreaseAmount => Data.Params[0];

        protected override void OnCmdApply()
        {
            if (!NetworkServer.active)
                return;
            Player.ItemHolder.OnEatEvent += OnEatEvent;
        }

        private void OnEatEvent(object sender, ItemEventArgs e)
        {
            if (e.Item == null)
                return;
            if (e.Item.Data.Id == "Item_OreItem")
            {
                // A new modifier is added for every ore eaten, so gains stack: three ores at 10
                // give +30 max health.
                Player.Stat.MaxHealth.AddStatModifier(new StatModifierAdditive(this, MaxHealthIncreaseAmount));
                this.TriggerActivateTraitServer();
                RpcCreateEatEffect(Player.Center.position);
            }
        }

        /// <summary>
        /// Runs on every client; the effect prefab is loaded lazily on first use.
        /// </summary>
        [ClientRpc]
        private void RpcCreateEatEffect(Vector3 position)
        {
            NetworkSingleton<EffectManager>.Instance.CreateEffect(_growEffect.Value, position);
        }

        protected override void OnCmdRemove()
        {
            if (!NetworkServer.active)
                return;
            Player.ItemHolder.OnEatEvent -= OnEatEvent;
        }
    }
}
