/*
 * Fountain item whose pickup plays heal effects on clients for each player in
 * PlayerManager.Players and heals every player below maximum health by the full maximum health
 * value.
 */
using Data;
using CyvaVan.Util;
using Mirror;
using UnityEngine;

namespace _02.Scripts.Entity.Item
{
    /// <summary>
    /// 치유의 샘물
    /// </summary>
    public class HealFountainItem : ItemEventBehaviour
    {
        /// <summary>
        /// Effect prefab loaded by address the first time Value is read and shared by every
        /// fountain, since the field is static.
        /// </summary>
        private static readonly LazyAddressable<GameObject> HealAroundEffect = new("LargeHealAroundEffect");
        
        protected override void OnPickup(object sender, ItemEventArgs e)
        {
            foreach (var player in PlayerManager.Players)
            {
                var cp = player.Player;
                RpcHealEffect(cp);
                // Players already at full health still get the effect but receive no heal event.
                if (cp.Health < cp.Stat.MaxHealth.Value)
                {
                    cp.TakeHeal(new(cp, cp.Stat.MaxHealth.Value, HealEventTypes.LevelUp, true, true, true));
                }
            }
        }

        [ClientRpc]
        private void RpcHealEffect(global::Player player)
        {
            // The area effect is spawned at the fountain and scaled to 5, while the second effect
            // follows the player's foot transform.
            NetworkSingleton<EffectManager>.Instance
                .CreateEffect(HealAroundEffect.Value, transform.position).transform.localScale = Vector3.one * 5f;
            NetworkSingleton<EffectManager>.Instance
                .CreateEffect(PreloadedAssets.HealEffect, player.PlayerFootTransform.position, Quaternion.identity, followTarget: player.PlayerFootTransform.gameObject);
        }
    }
}
