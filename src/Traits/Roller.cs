/*
 * Lets a rolling player pick up nearby ground items and attach them to themselves. During a roll,
 * every frame the hovered item is tested against distance, an id ignore list, item flags and the
 * attach cap, and an item that passes is attached. When the roll time ends, the server activates
 * the trait if anything is attached. Death, being kicked, kicking an entity, attacking or smashing
 * detaches everything through a server command. Removing the trait also detaches everything.
 * Input-driven hooks are wired only on the owning client.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Data.Items;
using DG.Tweening;
using Helpers;
using CyvaVan.Util;
using Mirror;
using UnityEngine;
using UnityEngine.Pool;

namespace Traits
{
    public partial class Roller : Trait
    {
        /// <summary>
        /// Items whose Data.Id is in this list are never attached by rolling.
        /// </summary>
        private static readonly string[] IgnoredItemId =
        {
            "Item_Ore",          "Item_Player",           "Item_Store",
            "Item_Mjolnir",      "Item_Door",             "Item_HavenDoor",
            "Item_HellDoor",     "Item_TreasureDoor",     "Item_Angel",
            "Item_Devil",        "Item_PiggyBank",        "Item_HealFountain",
            "Item_EventRouletteStatue", "Item_DevilRouletteStatue", "Item_Consent",
            "Item_Plug", "Item_WaterGun", "Item_Generator"
        };

        /// <summary>
        /// Set by the roll RPC and cleared after RollDuration; OnUpdate does nothing while it is
        /// false.
        /// </summary>
        private bool _isRolling;
        /// <summary>
        /// Most items that can be attached at once; with a value of 3, a fourth item is refused.
        /// </summary>
        private float MaxAttachCount => Data.Params[0];

        protected override void OnRpcApply()
        {
            Player.PlayerRoll.OnRpcRoll += OnRpcRoll;
            Player.OnClientDeadEvent += OnDead;

            UpdateEventHelper.Create(OnUpdate, PlayerLoopTiming.Update, TraitCancellationToken);

            // Attack, kick and kick-entity hooks are wired only for the owner, so each action
            // sends one detach command.
            if (!Player.isOwned) return;
            Player.PlayerController.PlayerAttack.OnAttack += OnAttack;
            Player.PlayerController.PlayerAttack.OnSmashEvent += OnAttack;
            Player.Item.OnKicked += OnKicked;
            
            GameEvent<InGameEvent.Player.KickEntityEvent>.Subscribe(OnKickEntity);
        }

        private void OnDead(AttackEvent attackEvent)
        {
            CmdDetatch();
        }

        /// <summary>
        /// requiresAuthority is false so any client's call is accepted by the server.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdDetatch()
        {
            if(Player == null)
            {
                Debug.LogWarning("Player is null in CmdDetatch");
                return;
            }
            
            AttachmentManager attachmentManager = AttachmentManager.Instance;
            IReadOnlyCollection<Item> attachedItems = attachmentManager.GetAttachedItems(Player);

            // Detaching and deactivating happen only when something is attached, so repeated
            // triggers do nothing extra.
            if (attachedItems.Count > 0)
            {
                attachmentManager.CmdDetachAll(Player.ItemHolder, Player, true);
                this.TriggerDeactivateTraitServer();
            }
        }

        private void OnKicked(object sender, ItemEventArgs e)
        {
            CmdDetatch();
        }

        private void OnKickEntity(InGameEvent.Player.KickEntityEvent e)
        {
            // The kick-entity event fires for every kick, so only kicks whose target is this
            // player detach.
            if(e.Target == Player)
            {
                CmdDetatch();
            }
        }

        private void OnAttack()
        {
            CmdDetatch();
        }

        private void OnUpdate()
        {
            if (!_isRolling) return;
            Item hoveredItem = Player.ItemHolderController.HoveredItem;

            if (hoveredItem == null) return;
            
            // The hovered item must be within 0.65 units of the player's centre.
            if (Vector3.Distance(hoveredItem.itemSpriteTransform.transform.position, Player.Center.position) > 0.65f) return;
            
            if (System.Array.Exists(IgnoredItemId, x => x == hoveredItem.Data.Id)) return;
            if (!hoveredItem.IsCanPickUp) return;
            if (!hoveredItem.IsGrounded) return;
            if (!hoveredItem.IsInteractable) return;

            // Attaching stops once the attached count reaches MaxAttachCount.
            if (AttachmentManager.Instance.GetAttachedItems(Player).Count >= MaxAttachCount) return;

            AttachmentManager.Instance.CmdAttachment(Player.ItemHolder, Player, hoveredItem);
        }

        private void OnRpcRoll(Vector3 direction)
        {
            _isRolling = true;
            OnRollingAsync().Forget();
        }

        private async UniTask OnRollingAsync()
        {
            // Waits for the current RollDuration stat; collection ends when this wait ends.
            await UniTask.WaitForSeconds(Player.PlayerStat.RollDuration.Value);
            _isRolling = false;

            // Activation is triggered only on the server, and only when at least one item was
            // attached during the roll.
            if (NetworkServer.active && AttachmentManager.Instance.GetAttachedItems(Player).Count > 0)
            {
                this.TriggerActivateTraitServer();
            }
        }

        protected override void OnRpcRemove()
        {
            base.OnRpcRemove();
            Player.OnClientDeadEvent -= OnDead;
            Player.PlayerRoll.OnRpcRoll -= OnRpcRoll;

            if (!Player.isOwned) return;
            Player.PlayerController.PlayerAttack.OnAttack -= OnAttack;
            Player.PlayerController.PlayerAttack.OnSmashEvent -= OnAttack;
            Player.Item.OnKicked -= OnKicked;
            
            GameEvent<InGameEvent.Player.KickEntityEvent>.Unsubscribe(OnKickEntity);
            
            // The detach is skipped when AttachmentManager no longer exists, for example during
            // teardown.
            if (AttachmentManager.IsExist)
                AttachmentManager.Instance.CmdDetachAll(Player.ItemHolder, Player, true);
        }
    }
}
