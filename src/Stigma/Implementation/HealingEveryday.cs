/*
 * At each combat start, revives every player, restores each one to full health and plays angel and
 * heal effects on all clients. OnCmdApply and OnCmdRemove add and remove the combat-start handler.
 * The handler revives and heals, then sends RpcShowAngelUI once and RpcHealPlayer for each player.
 */
using DG.Tweening;
using Mirror;
using Unity.Mathematics;
using UnityEngine;

namespace Stigma.Implementation {
    public class HealingEveryday : Stigma<bool> {
        protected override string UpgradeId => "Stigma_HealingEveryday";

        protected override bool InitialState => false;

        protected override bool ConditionObjective(bool state) {
            return state;
        }

        protected override void OnCmdApply() {
            GameEvent.Subscribe<InGameEvent.UnderworldEvent.OnCombatStartEvent>(OnCombatStart);
        }

        protected override void OnCmdRemove() {
            GameEvent.Unsubscribe<InGameEvent.UnderworldEvent.OnCombatStartEvent>(OnCombatStart);
        }

        private void OnCombatStart(InGameEvent.UnderworldEvent.OnCombatStartEvent e) {
            LivingEntityManager.ReviveAll(true);

            RpcShowAngelUI();

            foreach (PlayerObjectController playerObjectController in PlayerManager.Players) {
                Player player = playerObjectController.Player;
                // The heal amount is the full MaxHealth, so any missing health is restored.
                // Players already at max skip the heal event but still get the visual RPC below.
                if (player.Health < player.Stat.MaxHealth.Value)
                    player.TakeHeal(new HealEvent(player, player.Stat.MaxHealth.Value, HealEventTypes.LevelUp, isDamageText: true, isCalculatedOnStatics: true, isProcessable: true));

                RpcHealPlayer(player);
            }
        }

        [ClientRpc]
        private void RpcShowAngelUI() {
            MonoSingleton<AngelEffectUI>.Instance.CallAngelUI();
        }

        [ClientRpc]
        private void RpcHealPlayer(Player player) {
            NetworkSingleton<EffectManager>.Instance.CreateAngelEffect(player.PlayerFootTransform.position,
                Vector3.zero);

            // Each client plays the sound only for its own player, while the effects show for
            // every player.
            if (player.isLocalPlayer) {
                MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
                {
                    SoundEnum = SoundEnum.AngelAhhh,
                    AudioType = AudioType.SFX,
                    Volume = 1f,
                    MinDistance = 100f,
                    MaxDistance = 1000f,
                    Position = Vector3.zero
                });
            }

            // The heal effect follows the foot transform, so it moves with the player.
            NetworkSingleton<EffectManager>.Instance.CreateEffect(PreloadedAssets.HealEffect,
                player.PlayerFootTransform.position, quaternion.identity, followTarget:player.PlayerFootTransform.gameObject);
        }
    }
}
