using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class GameplayTests
{
    [Fact]
    public void OverlappingItemsPushApartTheLighterMovingMore()
    {
        var items = new List<ItemInfo>
        {
            new(1, true, new Vector2(0f, 0f), isActive: true, collisionRange: 0.5f, isPushable: true, weight: 1f),
            new(2, true, new Vector2(0.6f, 0f), isActive: true, collisionRange: 0.5f, isPushable: true, weight: 3f),
            new(3, true, new Vector2(5f, 0f), isActive: true, collisionRange: 0.5f, isPushable: true, weight: 1f),
        };

        var moved = ItemManagerBurst.UpdateItems(items);

        // 0.4 of overlap: the item of weight 1 takes 3/4 of it, the one of weight 3 takes 1/4.
        Assert.Equal(-0.3f, moved[0].Position.x, 4);
        Assert.Equal(0.7f, moved[1].Position.x, 4);
        Assert.Equal(5f, moved[2].Position.x, 4);
    }
}
