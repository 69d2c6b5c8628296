/*
 * Attaches items to networked targets and detaches them, with the server deciding and every client
 * mirroring the result. Callers without authority use the Cmd methods, which only forward to the
 * Server methods. A Server method validates the request, works out the item's pose, sends a
 * ClientRpc that reparents the item and sets its flags, raises the item's attach or detach event,
 * and then updates the target-to-items dictionary. Only the Server methods fill that dictionary.
 */
#nullable enable
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace Traits
{
    [SingletonLifeTime(LifeTime.Scene)]
    public class AttachmentManager : NetworkSingleton<AttachmentManager>
    {
        /// <summary>
        /// Maps each target to the items attached to it. Both detach paths remove a target's key
        /// once its list is empty.
        /// </summary>
        readonly Dictionary<NetworkBehaviour, List<Item>> _attachedItems = new();
        /// <summary>
        /// Shared static list returned for null or unknown targets, so callers must not add to it.
        /// </summary>
        static readonly List<Item> EmptyList = new();

        #region Attachment

        [Command(requiresAuthority = false)]
        public void CmdAttachment(ItemHolder attacher, NetworkBehaviour target, Item item)
        {
            ServerAttachment(attacher, target, item);
        }

        [Server]
        public void ServerAttachment(ItemHolder attacher, NetworkBehaviour target, Item? item, float yOffset = 0f, float maxDistance = 2f)
        {
            if (item == null) { return; }
            if (target == null) { return; }
            // Attaching the same item to the same target twice is ignored. An item attached to a
            // different target is not checked here.
            if (_attachedItems.TryGetValue(target, out var list) && list.Contains(item)) { return; }

            Vector3 itemPos = item.itemSpriteTransform != null ? item.itemSpriteTransform.position : item.transform.position;
            Vector3 targetPos = target switch
            {
                Player player => player.Center.position,
                LivingEntity living => living.Center.position,
                _ => target.transform.position
            };

            float distance = Vector3.Distance(itemPos, targetPos);
            // Example: with the item 5m from the target and maxDistance 2, the item is moved along
            // the line between them to 2m from targetPos. Only item.transform moves, so any sprite
            // offset is kept.
            if (distance > maxDistance)
            {
                Vector3 dir = (itemPos - targetPos).normalized;
                Vector3 newPos = targetPos + dir * maxDistance;
                item.transform.position = newPos;
                Debug.Log($"[AttachmentManager] Item {item.name} was too far ({distance:F2}m), clamped to {maxDistance:F2}m from target {target.name}");
            }
            // Keeping the world pose here makes the localPos and localRot read next relative to
            // target.transform. Clients parent Players and LivingEntities to other transforms but
            // reuse these values.
            item.transform.SetParent(target.transform, true);
            Vector3 localPos = item.transform.localPosition;

            if (item.itemSpriteTransform != null)
            {
                // The sprite's local height is folded into the offset, and the Rpc applies half of
                // the total. Example: yOffset 0 and sprite y 0.4 send 0.4, and clients lift the
                // item 0.2.
                yOffset += item.itemSpriteTransform.localPosition.y;
            }
            Quaternion localRot = item.transform.localRotation;

            // Clients are told first, then listeners get the event, and the item is recorded last.
            RpcAttachment(target, item, localPos, localRot, yOffset);

            // 이벤트 호출
            var args = new ItemEventArgs(item, attacher);
            item.OnAttachEvent?.Invoke(item, args);

            // 관리용 딕셔너리에 추가 (서버 전용)
            _attachedItems.GetOrAdd(target).Add(item);
        }

        /// <summary>
        /// Returns the live list, not a copy, so changes to it change the stored state.
        /// </summary>
        public List<Item> GetAttachedItems(NetworkBehaviour target)
        {
            if (target == null)
            {
                Debug.LogWarning("Target is null in GetAttachedItems");
                return EmptyList;
            }

            if (!_attachedItems.TryGetValue(target, out var list))
            {
                return EmptyList;
            }

            return list;
        }

        #endregion

        #region Attachment Rpc
        [ClientRpc]
        void RpcAttachment(NetworkBehaviour target, Item item, Vector3 localPosition, Quaternion localRotation, float yOffset)
        {
            if (item == null)
            {
                Debug.LogWarning("Item is null in RpcAttachment");
                return;
            }

            if (target == null)
            {
                Debug.LogWarning("Target is null in RpcAttachment");
                return;
            }

            // Stops the item's disappearing and its running tweens before it is reparented.
            item.StopDisappear();
            item.CancelItemTween(true, false, true);
            //목표 타입에 따라 다른 타겟에 부착
            switch (target)
            {
                case Player player:
                    item.transform.SetParent(player.NormalizedScaleTransform);
                    break;
                case LivingEntity living:
                    item.transform.SetParent(living.Center);
                    break;
                default:
                    item.transform.SetParent(target.transform);
                    break;
            }

            //로컬 position과 rotation을 설정한다.
            item.ResetItemPosition();
            item.transform.localPosition = localPosition + Vector3.up * (yOffset / 2);
            item.transform.localRotation = localRotation;

            //다른 로직을 위한 변수 바리어블
            item.IsAvailable = false;
            item.IgnorePush = true;
            item.IsGrounded = false;
            item.isRemoveableAfterStage = false;
            item.IsShadowVisible = false;
        }
        #endregion

        #region Detach
        [Command(requiresAuthority = false)]
        public void CmdDetachAll(ItemHolder detacher, NetworkBehaviour target, bool isResetRotation)
        {
            ServerDetachAll(detacher, target, isResetRotation);
        }

        [Server]
        public void ServerDetachAll(ItemHolder detacher, NetworkBehaviour target, bool isResetRotation)
        {
            if (!_attachedItems.TryGetValue(target, out var list)) { return; }
            // Each item gets its Rpc, event and PrevHolder. The whole entry is removed only after
            // the loop, so the list is not changed while it is being enumerated. Null items are
            // skipped but are dropped along with the entry.
            foreach (var item in list)
            {
                if (item == null) continue;
                // Sends the server's current world position so clients unparent the item at the
                // same spot.
                RpcDetach(item, item.transform.position, isResetRotation);
                var args = new ItemEventArgs(item, detacher);
                item.OnDetachEvent?.Invoke(item, args);
                item.PrevHolder = detacher;
            }
            _attachedItems.Remove(target);
        }

        [Command(requiresAuthority = false)]
        public void CmdDetach(ItemHolder detacher, NetworkBehaviour target, Item item, bool isResetRotation)
        {
            ServerDetach(detacher, target, item, isResetRotation);
        }

        [Server]
        public void ServerDetach(ItemHolder detacher, NetworkBehaviour target, Item? item, bool isResetRotation)
        {
            if (item == null) { return; }
            if (target == null) { return; }
            if (!_attachedItems.TryGetValue(target, out var list)) { return; }
            if (!list.Contains(item)) { return; }
            RpcDetach(item, item.transform.position, isResetRotation);
            var args = new ItemEventArgs(item, detacher);
            item.OnDetachEvent?.Invoke(item, args);
            item.PrevHolder = detacher;
            // Dropping an empty list keeps the rule that a key only exists while it holds items.
            list.Remove(item);
            if (list.Count == 0)
            {
                _attachedItems.Remove(target);
            }
        }
        #endregion

        #region Detach Rpc
        [ClientRpc]
        void RpcDetach(Item? item, Vector3 position, bool isResetRotation)
        {
            if (item == null) { return; }

            // Restarts the disappearing that attaching stopped.
            item.ReStartDisappear();

            //위치 재조정
            item.transform.SetParent(null, true);

            //다른 로직을 위한 변수 바리어블
            item.IsAvailable = true;
            // Pushability comes from the item data: IgnorePush is the inverse of IsPushable.
            item.IgnorePush = item.Data.Interaction.IsPushable ? false : true;
            item.IsGrounded = true;
            item.isRemoveableAfterStage = item.Data.Interaction.IsRemoveableAfterStage;

            //위치 재조정
            item.transform.position = position;
            // World rotation and scale are always reset. isResetRotation only adds
            // ResetItemRotation on top of that.
            item.transform.rotation = Quaternion.identity;
            item.transform.localScale = Vector3.one;
            item.IsShadowVisible = true;

            //로컬 position과 rotation을 초기화한다.
            if (isResetRotation)
            {
                item.ResetItemRotation();
            }

            item.ResetItemPosition();

            // Resets sorting order to 0, using the SortingGroup when present and otherwise the
            // SpriteRenderer.
            if (item.TryGetComponent(out UnityEngine.Rendering.SortingGroup group))
            {
                group.sortingOrder = 0;
            }
            else if (item.TryGetComponent(out SpriteRenderer spriteRenderer))
            {
                spriteRenderer.sortingOrder = 0;
            }
        }
        #endregion
    }
}
