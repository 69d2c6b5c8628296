/*
 * Makes a thrown item skip twice along its throw line. On apply the trait listens to the holder's
 * throw event. Each qualifying throw captures two shrinking bounce vectors and chains
 * grounded-event handlers: the first landing launches bounce one, and the next landing launches
 * bounce two. Pickup, attach or remove events on the item drop the pending bounce handlers. After
 * each bounce lands, ThrowAsync reports it through OnBounceEvent and passes the item to Grounded
 * with the player's ItemHolder.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Protocols;
using UnityEngine;

namespace Traits
{
    public class Skimming : Trait
    {
        /// <summary>
        /// Raised after each bounce lands while Player is still set; the flag is false for the
        /// first bounce and true for the second.
        /// </summary>
        public event EventHandler<SkimmingBounceEventArgs> OnBounceEvent;
        
        /// <summary>
        /// Index 0 scales the throw vector for bounce one, and index 1 scales bounce one's vector
        /// for bounce two, so the two factors multiply.
        /// </summary>
        private float FirstBounceDistancePercent => Data.Params[0];
        private float SecondBounceDistancePercent => Data.Params[1];
        /// <summary>
        /// Items whose Data.Id is listed here are thrown normally, without any bounce.
        /// </summary>
        private HashSet<string> _ignoredItemIds = new()
        {
            "Item_BigBomberBomb",
            "Item_BomberBomb"
        };
        
        protected override void OnCmdApply()
        {
            base.OnCmdApply();
            Player.ItemHolder.OnThrowEvent += OnThrowEvent;
        }
        
        protected override void OnCmdRemove()
        {
            base.OnCmdRemove();
            Player.ItemHolder.OnThrowEvent -= OnThrowEvent;
        }

        private void OnThrowEvent(object sender, ThrowItemEventArgs e)
        {
            var item = e.Item;
            if (_ignoredItemIds.Contains(item.Data.Id))
                return;
            // Throws where SqrDistanceCheck against 2 reports Compare.Small get no bounces.
            if (e.TargetPosition.SqrDistanceCheck(item.transform.position, 2) == Compare.Small)
                return;
            var throwDirection = e.TargetPosition - item.transform.position;
            var firstThrowDirection = throwDirection * FirstBounceDistancePercent.Percent2Float();
            // Example: a throw vector of length 10 with factors 0.5 and 0.5 gives bounce vectors
            // of length 5 and 2.5.
            var secondThrowDirection = firstThrowDirection * SecondBounceDistancePercent.Percent2Float();
            
            // 첫 번째 튕김 
            SubscribeItemEvents(item);
            item.OnGroundedEvent += OnFirstBounce;
            return;

            void OnFirstBounce(object s, ItemEventArgs a)
            {
                var groundedItem = a.Item;
                // Swapping handlers before the new throw makes bounce one's landing start bounce
                // two instead of repeating bounce one.
                groundedItem.OnGroundedEvent -= OnFirstBounce;
                groundedItem.OnGroundedEvent += OnSecondBounce;
            
                var firstJumpHeight = firstThrowDirection.magnitude * 0.1f;
                // Height and speed grow with the bounce length: a length of 5 gives height 0.5 and
                // speed 15.
                var firstThrowSpeed = firstThrowDirection.magnitude * 3;
                SubscribeItemEvents(groundedItem);
                ThrowAsync(groundedItem, firstThrowDirection + groundedItem.transform.position, firstJumpHeight, firstThrowSpeed, false).Forget();
            }
            
            // 두 번째 튕김
            void OnSecondBounce(object s, ItemEventArgs a)
            {
                var groundedItem = a.Item;
                groundedItem.OnGroundedEvent -= OnSecondBounce;

                var secondJumpHeight = secondThrowDirection.magnitude * 0.15f;
                // The last bounce is higher and faster per unit of length: a length of 2.5 gives
                // height 0.375 and speed 12.5.
                var secondThrowSpeed = secondThrowDirection.magnitude * 5;
                SubscribeItemEvents(groundedItem);
                ThrowAsync(groundedItem, secondThrowDirection + groundedItem.transform.position, secondJumpHeight, secondThrowSpeed, true).Forget();
            }
        
            void SubscribeItemEvents(Item item)
            {
                item.OnPickupEvent -= OnPickupEvent;
                item.OnAttachEvent -= OnAttachEvent;
                item.OnRemoveEvent -= OnRemoveEvent;
                item.OnPickupEvent += OnPickupEvent;
                item.OnAttachEvent += OnAttachEvent;
                item.OnRemoveEvent += OnRemoveEvent;

                return;
                void OnPickupEvent(object s, ItemEventArgs a) => UnsubscribeSkillEvents(item);
                void OnAttachEvent(object s, ItemEventArgs a) => UnsubscribeSkillEvents(item);
                void OnRemoveEvent(object s, ItemEventArgs a) => UnsubscribeSkillEvents(item);
            }

            // Detaches both bounce stages, so an item that is picked up, attached or removed makes
            // no further bounce.
            void UnsubscribeSkillEvents(Item item)
            {
                item.OnGroundedEvent -= OnFirstBounce;
                item.OnGroundedEvent -= OnSecondBounce;
            }
        
            async UniTask ThrowAsync(Item item, Vector3 targetPosition, float jumpHeight, float throwSpeed, bool isLastBounce)
            {
                await UniTask.WaitUntil(() => item.IsGrounded, PlayerLoopTiming.PreUpdate); // 바닥에 닿을 때까지 대기
                item.ThrowToPoint(targetPosition, jumpHeight, throwSpeed);
                await UniTask.WaitUntil(() => item.IsGrounded, PlayerLoopTiming.PreUpdate); // 바닥에 닿을 때까지 대기

                // Reporting and regrounding are skipped when Player is gone by the time the item
                // lands.
                if (Player != null)
                {
                    void OnPickupEvent(object s, ItemEventArgs a) => UnsubscribeSkillEvents(item);
                    void OnAttachEvent(object s, ItemEventArgs a) => UnsubscribeSkillEvents(item);
                    void OnRemoveEvent(object s, ItemEventArgs a) => UnsubscribeSkillEvents(item);
                
                    item.OnPickupEvent -= OnPickupEvent;
                    item.OnAttachEvent -= OnAttachEvent;
                    item.OnRemoveEvent -= OnRemoveEvent;

                    this.TriggerActivateTraitServer(false);
                    OnBounceEvent?.Invoke(this, new SkimmingBounceEventArgs(item, isLastBounce));
                    item.Grounded(Player.ItemHolder); // 튕기기 스킬을 먹었으니까 플레이어한테 도로 붙여줌
                }
            }
        }
    }
}
