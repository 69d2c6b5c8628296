/*
 * Specialises ItemCollector for a single ore stack. StartSession(int) opens a session that needs
 * that many ore, and detected items pass extra checks before CollectItem records them. CollectItem
 * also remembers the last holder's player, raises the ground-resource event, marks the insert-ore
 * tutorial step on that player's client, plays a particle and shows a floating +1 text. SetAmount
 * and GetAmount read and overwrite the collected count in the session's first slot.
 */
using System;
using Mirror;
using R3;
using UnityEngine;

namespace ItemDetector
{
    public class OreCollector : ItemCollector
    {
        [SerializeField]
        private bool ignoreWithoutPreviousHolder;

        public Player LastCollectedPlayer { get; private set; }

        [TargetRpc]
        private void TargetMarkInsertOreTutorial(NetworkConnectionToClient conn)
        {
            TutorialActionTracker.MarkCompleted(TutorialAction.InsertOre);
        }

        [SerializeField]
        private ParticleSystem upgradeParticle;

        /// <summary>
        /// Remaining ore, read from slot 0, so a session must be started; needed 10 with 4
        /// collected gives 6.
        /// </summary>
        public int NeededAmount => Session.NeededItems[0].Amount - Session.CollectedItems[0].Amount;

        public void StartSession(int amount)
        {
            // Reset so a new session does not report the previous session's player.
            LastCollectedPlayer = null;
            StartSession(new ItemStack[] { new ItemStack { Id = "Item_OreItem", Amount = amount } });
        }

        /// <summary>
        /// This override skips the session check, which CollectItem makes instead. With
        /// ignoreWithoutPreviousHolder set, items nobody held are left alone.
        /// </summary>
        protected override void TryCollectItem(Item item)
        {
            if (!item.IsGrounded)
            {
                return;
            }

            if (item.IsWillRemove)
            {
                return;
            }

            if (ignoreWithoutPreviousHolder && item.PrevHolder == null)
            {
                return;
            }

            CollectItem(item);
        }

        public void CollectItem(Item item)
        {
            if (!Session.IsAvailable)
            {
                return;
            }

            // The holder is recorded, the resource event raised and the tutorial marked before
            // Session.TryCollectItem runs, so they happen even for an item the session rejects.
            LastCollectedPlayer = item.PrevHolder?.CurrentEntity as Player;

            if (item.PrevHolder != null)
            {
                GroundAddResourceItem.OnGroundAddResourceItem?.Invoke(item, item.PrevHolder.CurrentEntity);
            }
            // 튜토리얼 기록: player가 땅의 광석을 기계에 넣었음 (튜토리얼 STEP 2 소재)
            if (item.PrevHolder?.CurrentEntity is Player collectingPlayer && collectingPlayer.connectionToClient != null)
            {
                // The TargetRpc goes only to the collecting player's own connection.
                TargetMarkInsertOreTutorial(collectingPlayer.connectionToClient);
            }

            if (!Session.TryCollectItem(item))
            {
                return;
            }

            if (isDestroyItem)
            {
                item.RemoveImmediately();
            }

            OnItemCollect?.Invoke(item);

            if (upgradeParticle != null)
            {
                upgradeParticle?.Play();
            }

            var pos                     = UnityEngine.Random.insideUnitCircle * 0.5f + (Vector2)transform.position;
            // The +1 text appears only when the item reports IsWillRemove after collection, at a
            // random point within 0.5 units of the collector.
            if (item.IsWillRemove)
            {
                var displayTextBuilder      = DisplayTextUtility.GetPreset(TextType.Ore).GetBuilder().SetText("+" +1 +"<sprite name=\"Ore\">").SetPosition(pos);
            
                displayTextBuilder.RpcPresetBuild();
            }

            if (isDestroyItem)
            {
                RpcOnCollectItemCollected(Session, item.Data.Id);
            }

            if (!Session.IsCollectedAllItems)
            {
                return;
            }

            if (!isDestroyItem)
            {
                return;
            }

            EndSession();
        }

        [Server]
        public void SetAmount(int amount)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ItemDetector.OreCollector::SetAmount(System.Int32)' called when server was not active");
                return;
            }

            ItemCollectSession session = Session;
            if (session.CollectedItems == null || session.CollectedItems.Length == 0)
            {
                Debug.LogError("Session is not started");
                return;
            }

            

            // Only the first slot's collected amount is overwritten, and Session is assigned from
            // the edited local before the RPC sends it to clients.
            session.CollectedItems[0].Amount = amount;

            Session = session;
            // Clients receive OnItemCollected with the index of slot 0's id, so their UI refreshes
            // as if an item had arrived.
            RpcOnCollectItemCollected(Session, session.CollectedItems[0].Id);
            Debug.Log($"Set amount to {amount}");
        }

        /// <summary>
        /// Logs an error and returns 0 when no session has been started.
        /// </summary>
        public int GetAmount()
        {
            if (Session.CollectedItems == null || Session.CollectedItems.Length == 0)
            {
                Debug.LogError("Session is not started");
                return 0;
            }
            
            return Session.CollectedItems[0].Amount;
        }
    }
}
