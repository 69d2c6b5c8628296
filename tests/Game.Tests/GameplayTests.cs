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

public class InputRecorder : System.Reflection.DispatchProxy
{
    public readonly List<string> Calls = new();

    protected override object Invoke(System.Reflection.MethodInfo method, object[] args)
    {
        Calls.Add(method.Name + ":" + ((UnityEngine.InputSystem.InputAction.CallbackContext)args[0]).phase);
        return null;
    }
}

public class ControlsTests
{
    [Fact]
    public void PlayerActionsReadTheirBindingsAndReachTheReceiver()
    {
        var receiver = System.Reflection.DispatchProxy.Create<Controls.IPlayerActions, InputRecorder>();
        var player = Controls.Instance.Player;
        player.SetCallbacks(receiver);
        player.Enable();
        var w = (UnityEngine.InputSystem.Controls.KeyControl)UnityEngine.InputSystem.Keyboard.current["w"];

        w.SetValue(1f);
        UnityEngine.InputSystem.InputSystem.Update();
        Assert.Equal(new Vector2(0f, 1f), player.Move.ReadValue<Vector2>());
        w.SetValue(0f);
        UnityEngine.InputSystem.InputSystem.Update();
        player.Disable();
        player.SetCallbacks(null);

        Assert.Equal(new[] { "OnMove:Started", "OnMove:Performed", "OnMove:Canceled" }, ((InputRecorder)(object)receiver).Calls);
    }
}
