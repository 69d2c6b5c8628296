/*
 * Collects a single stack of "Item_LightningEnergy" through the session inherited from
 * ItemDetector.ItemCollector. TryCollectItem screens candidate items and passes the rest to
 * CollectItem. CollectItem asks the session to count the item, may remove it, shows a floating
 * "+1", notifies clients, and ends the session once every needed item is in. SetAmount and
 * GetAmount read and overwrite the first collected slot directly.
 */
using System;
using Mirror;
using UnityEngine;

public class BatteryCollector : ItemDetector.ItemCollector
{
    [SerializeField] private bool ignoreWithoutPreviousHolder;

    /// <summary>
    /// Reads slot 0 only and assumes a started session. For example, needing 5 with 2 collected
    /// gives 3.
    /// </summary>
    public int NeededAmount => Session.NeededItems[0].Amount - Session.CollectedItems[0].Amount;

    public void StartSession(int amount)
    {
        base.StartSession(new[]
        {
            new ItemStack
            {
                Id = "Item_LightningEnergy",
                Amount = amount,
            }
        });
    }

    protected override void TryCollectItem(Item item)
    {
        if (!item.IsGrounded)
            return;
        if (item.IsWillRemove)
            return;
        // With this flag on, an item that was never held by anyone is ignored.
        if (ignoreWithoutPreviousHolder && item.PrevHolder == null)
            return;
        CollectItem(item);
    }

    public void CollectItem(Item item)
    {
        if (!Session.IsAvailable)
            return;
        // The ground-add event fires whenever the session is available, even if the session then
        // refuses the item.
        if (item.PrevHolder != null)
            GroundAddResourceItem.OnGroundAddResourceItem?.Invoke(item, (Entity)item.PrevHolder.CurrentEntity);

        if (!Session.TryCollectItem(item))
            return;

        // The item is removed only once the session counts it, so the effect branch below sees
        // IsWillRemove set.
        if (isDestroyItem)
            item.RemoveImmediately();

        OnItemCollect?.Invoke(item);

        {
            // A random point within 0.5 units of the collector, so repeated texts do not stack
            // exactly.
            Vector2 position = UnityEngine.Random.insideUnitCircle * 0.5f + (Vector2)transform.position;

            // 이펙트 추가
            if (item.IsWillRemove)
            {
                var builder = DisplayTextUtility.GetPreset(TextType.Ore).GetBuilder();
                builder = builder.SetText("+" + "1" + "<sprite name=\"Lightning\">");
                builder = builder.SetColor(Color.yellow);
                builder = builder.SetPosition(position);
                builder.RpcPresetBuild();
            }
        }

        // Clients are told about the collection only when items are destroyed on collection.
        if (isDestroyItem)
            RpcOnCollectItemCollected(Session, item.Data.Id);

        if (!Session.IsCollectedAllItems)
            return;

        // When items are not destroyed, a completed session stays open.
        if (isDestroyItem)
            EndSession();
    }

    #region 에너지 양을 받아서 변경

    [Server]
    public void SetAmount(int amount)
    {
        // Slot 0 is changed, then the value is assigned back to Session before the RPC sends it.
        // The amount is not checked against the needed amount.
        ItemCollectSession tempSession = Session;

        if (tempSession.CollectedItems == null || tempSession.CollectedItems.Length == 0)
        {
            Debug.LogError("Session is not started");
            return;
        }

        // 첫 번째 슬롯의 개수 값 변경
        tempSession.CollectedItems[0].Amount = amount;
        
        // 변경된 값 저장
        Session = tempSession;

        // 변경된 상태를 클라이언트에게 전파 (동기화)
        RpcOnCollectItemCollected(Session, tempSession.CollectedItems[0].Id);
        
        Debug.Log($"Set amount to {amount}");
    }
    
    /// <summary>
    /// Returns 0 and logs an error when no session has been started.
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
    #endregion
}
