/*
 * When the owner throws an item, cleanup handlers are attached to it. If the item's Data.Id is
 * "Item_Player", the Player component on it gets one of five random buffs on the server when it
 * lands. Each buffed player has a cancellation source and a current effect kept in two
 * dictionaries. A new buff cancels the old source and removes the old effect. It then adds the new
 * effect, a cape and shout text, and starts a timer that removes the cape after the duration.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Helpers;
using CyvaVan.Util;
using CyvaVan.Util.Preset;
using LastingEffects;
using Mirror;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Traits
{
    public class KineticBoost : Trait
    {
        /// <summary>
        /// One source per player, replaced on every new buff so that the previous buff's cape timer
        /// is cancelled.
        /// </summary>
        private readonly Dictionary<Player, CancellationTokenSource> _playerCancellationSources = new();
        /// <summary>
        /// Latest effect per player; removed before a new buff and dropped when the cape timer
        /// completes.
        /// </summary>
        private readonly Dictionary<Player, LastingEffect> _playerCurrentEffects = new();

        private float AttackSpeedMultiplier => Data.Params[0];
        private float MoveSpeedMultiplier => Data.Params[1];
        private float AttackDamageMultiplier => Data.Params[2];
        private float GiantFactor => Data.Params[3];
        /// <summary>
        /// Seconds for the cape timer; the invincibility buff uses half, e.g. 6 gives 3.
        /// </summary>
        private float Duration => Data.Params[4];

        private static readonly Color32 AttackSpeedColor = new(178, 255, 255, 255);
        private static readonly Color32 MoveSpeedColor = new(255, 241, 178, 255);
        private static readonly Color32 AttackDamageColor = new(255, 0, 0, 255);
        private static readonly Color32 GiantFactorColor = new(0, 137, 22, 255);

        protected override void OnRpcApply()
        {
            Player.ItemHolder.OnThrowEvent += OnThrowEvent;

            foreach (var player in PlayerManager.Players)
            {
                // Entries exist only for players listed at apply time, and RandomBuff reads this
                // dictionary by index, so a buffed player must be among them.
                _playerCancellationSources[player.Player] = new CancellationTokenSource();
            }
        }

        private void OnThrowEvent(object sender, ThrowItemEventArgs e)
        {
            if (e.Item == null) return;
            // Activation is signalled for every non-null throw, before the item type is checked.
            this.TriggerActivateTraitServer();

            SubscribeItemCleanup(e.Item);

            if (e.Item.Data.Id is "Item_Player")
                e.Item.OnGroundedEvent += OnGroundedEvent;
        }

        /// <summary>
        /// Removing before adding keeps each handler attached once, even when the same item is
        /// thrown again.
        /// </summary>
        private void SubscribeItemCleanup(Item item)
        {
            item.OnPickupEvent -= OnItemRemoved;
            item.OnAttachEvent -= OnItemRemoved;
            item.OnRemoveEvent -= OnItemRemoved;

            item.OnPickupEvent += OnItemRemoved;
            item.OnAttachEvent += OnItemRemoved;
            item.OnRemoveEvent += OnItemRemoved;
        }

        /// <summary>
        /// Pickup, attach or removal detaches the landing handler, so an item taken before it lands
        /// grants no buff.
        /// </summary>
        private void OnItemRemoved(object sender, ItemEventArgs e)
        {
            if (e.Item != null)
                e.Item.OnGroundedEvent -= OnGroundedEvent;
        }

        private void OnGroundedEvent(object sender, ItemEventArgs e)
        {
            // The buff goes to the Player component on the landed item, not to the trait owner.
            if (e.Item.TryGetComponent(out Player player))
            {
                RandomBuff(player);
            }

            // Detaching after the first landing makes each throw grant at most one buff.
            e.Item.OnGroundedEvent -= OnGroundedEvent;
        }

        private void RandomBuff(Player player)
        {
            // Buffs are rolled and applied only where the server is active.
            if (!NetworkServer.active) return;
            if (Player == null) return;

            // Cancelling first stops the previous cape timer from removing the new cape or
            // clearing the new effect entry.
            _playerCancellationSources[player].Cancel();
            _playerCancellationSources[player] = new CancellationTokenSource();

            if (_playerCurrentEffects.TryGetValue(player, out var effect))
            {
                player.LastingEffectHolder.Remove(effect);
            }

            // With int arguments the upper bound is excluded, so cases 0 to 4 are equally likely.
            switch (Random.Range(0, 5))
            {
                case 0:
                    ApplyBuff(player, new HasteEffect(Player, Duration, AttackSpeedMultiplier), "Script_AttackSpeedIncrease", Duration, AttackSpeedColor);
                    break;
                case 1:
                    ApplyBuff(player, new SwiftnessEffect(Player, Duration, MoveSpeedMultiplier), "Script_MoveSpeedIncrease", Duration, MoveSpeedColor);
                    break;
                case 2:
                    ApplyBuff(player, new StrengthEffect(Player, Duration, AttackDamageMultiplier), "Script_AttackDamageIncrease", Duration, AttackDamageColor);
                    break;
                case 3:
                    // Invincibility lasts Duration / 2 and shows a rainbow cape instead of a fixed
                    // color.
                    ApplyBuff(player, new InvincibleEffect(Player, Duration / 2), "Script_InvincibilityEffect", Duration / 2, rainbow: true);
                    break;
                case 4:
                    ApplyBuff(player, new GiantEffect(Player, Duration, GiantFactor), "Script_GiantEffect", Duration, GiantFactorColor);
                    break;
            }
        }

        private void ApplyBuff(Player player, LastingEffect effect, string text, float duration, Color32 capeColor = default, bool rainbow = false)
        {
            player.LastingEffectHolder.Add(effect);
            _playerCurrentEffects[player] = effect;

            var visualController = player.PlayerObjectController.VisualController;
            // The cape is tagged with this trait as its source, which is what RemoveBySource(this)
            // later clears.
            visualController.AddVisualState(VisualState.Cape, this);
            
            // The cast yields null if the cape object is not a VisualCape, and the ?. calls then
            // skip coloring.
            var capeVisualObject = visualController.GetVisualObject(VisualState.Cape) as VisualCape;
            
            if (rainbow)
                capeVisualObject?.RpcSetRainbow();
            else
                capeVisualObject?.RpcSetColor(capeColor);
            RpcSpawnText(player.transform.position, text);

            // Gets the source that is current at this moment, so a later RandomBuff that cancels
            // it also ends this wait.
            WaitAndRemoveVisualCape(player, duration, _playerCancellationSources[player]).Forget();
        }

        private async UniTask WaitAndRemoveVisualCape(Player player, float duration, CancellationTokenSource cancellationSource)
        {
            // A cancelled token ends the delay with an OperationCanceledException, so the removal
            // below runs only after a full, uncancelled wait.
            await UniTask.Delay(TimeSpan.FromSeconds(duration), cancellationToken: cancellationSource.Token);
            if (!cancellationSource.IsCancellationRequested)
            {
                player.PlayerObjectController.VisualController.RemoveBySource(this);
                _playerCurrentEffects.Remove(player);
            }
        }

        [ClientRpc]
        private void RpcSpawnText(Vector3 pos, string otherText)
        {
            // Runs on clients, but the text is created only where NetworkServer.active is also
            // true, as on a host.
            if (NetworkServer.active)
            {
                NPCTextManager.Instance.CreateNPCText(pos, new LanguageNetworkString(otherText), 2f, NPCTextType.Shout);
            }
        }

        protected override void OnRpcRemove()
        {
            // Only the owner's throw handler is detached here.
            if (Player == null) return;
            Player.ItemHolder.OnThrowEvent -= OnThrowEvent;
        }
    }
}
