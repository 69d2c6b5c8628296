/*
 * While applied, revives entities and heals players on two server-side triggers: the day cycle
 * turning to Day and the underworld combat-start event. OnCmdApply subscribes to both and
 * OnCmdRemove unsubscribes; the day-cycle hook is attached only if a DayCycleManager exists at
 * that moment. Each trigger calls LivingEntityManager.ReviveAll(true) and then sends RpcHealPlayer
 * for every player, so each client plays the healing effects.
 */
using Mirror;
using UnityEngine;

namespace Badges
{
    public class HealingEveryday : Badge
    {
        protected override string UpgradeId => "Badge_HealingEveryday";

        protected override void OnCmdApply()
        {
            if (NetworkSingleton<DayCycleManager>.IsExist)
            {
                NetworkSingleton<DayCycleManager>.Instance.OnStatusChanged += OnStatusChanged;
            }

            GameEvent.Subscribe<InGameEvent.UnderworldEvent.OnCombatStartEvent>(OnCombatStart);
        }

        protected override void OnCmdRemove()
        {
            if (NetworkSingleton<DayCycleManager>.IsExist)
            {
                NetworkSingleton<DayCycleManager>.Instance.OnStatusChanged -= OnStatusChanged;
            }

            GameEvent.Unsubscribe<InGameEvent.UnderworldEvent.OnCombatStartEvent>(OnCombatStart);
        }

        private void OnCombatStart(InGameEvent.UnderworldEvent.OnCombatStartEvent e)
        {
            // Combat start revives and plays the effects, but gives living players no health.
            LivingEntityManager.ReviveAll(true);

            foreach (var player in PlayerManager.Players)
            {
                var targetPlayer = player.Player;
                RpcHealPlayer(targetPlayer);
            }
        }

        private void OnStatusChanged(DayCycleType dayCycleType)
        {
            if (dayCycleType == DayCycleType.Day)
            {
                LivingEntityManager.ReviveAll(true);

                foreach (var player in PlayerManager.Players)
                {
                    var targetPlayer = player.Player;

                    // Only players below max health are healed, by the full MaxHealth value, but
                    // every player still gets the effects.
                    if (targetPlayer.Health < targetPlayer.Stat.MaxHealth.Value)
                    {
                        targetPlayer.TakeHeal(new(targetPlayer, targetPlayer.Stat.MaxHealth.Value, HealEventTypes.LevelUp, true));
                    }

                    RpcHealPlayer(targetPlayer);
                }
            }
        }

        [ClientRpc]
        private void RpcHealPlayer(Player player)
        {
            NetworkSingleton<EffectManager>.Instance.CreateAngelEffect(player.PlayerFootTransform.position, Vector3.zero);
            // The sound plays only on the client that owns this player, while both visual effects
            // appear on every client.
            if (player.isLocalPlayer)
            {
                SoundManager.Instance.PlaySound(new SoundData()
                {
                    SoundEnum = SoundEnum.AngelAhhh,
                    AudioType = AudioType.SFX,
                    Volume = 1.0f,
                    MinDistance = 100.0f,
                    MaxDistance = 1000.0f,
                    Position = Vector3.zero,
                });
            }
            NetworkSingleton<EffectManager>.Instance.CreateEffect(PreloadedAssets.HealEffect, player.PlayerFootTransform.position, Quaternion.identity, default, -1f, player.PlayerFootTransform.gameObject);
        }

        public override bool Weaved() => true;
    }
}
