/*
 * A BlackHole that pushes an item only when the item's type is among targetItemType and its data
 * id is not in ignoredItemId.
 */
using CyvaVan.Data;
using Mirror;
using Traits;
using UnityEngine;

public class IgnoreCanPushBlackHole : BlackHole
{
    protected override bool IsItemPushCondition(Item item)
    {
        if (!(targetItemType.HasFlagNonAlloc(item.Type)))
        {
            return false;
        }
                    
        if (ignoredItemId.Contains(item.Data.Id))
        {
            return false;
        }

        return true;
    }
}
