using System.Collections.Generic;

/// <summary>
/// Keeps the UI components that registered themselves (IUIComponent.Register), so gameplay code
/// can reach them by interface.
/// </summary>
public static class UIManager
{
    private static readonly List<IUIComponent> Components = new();

    public static void Register(IUIComponent component)
    {
        if (!Components.Contains(component))
            Components.Add(component);
    }

    /// <summary>The registered components of type T; destroyed ones are dropped.</summary>
    public static IEnumerable<T> GetUIComponents<T>() where T : IUIComponent
    {
        Components.RemoveAll(x => x is UnityEngine.Object obj && !obj);
        var result = new List<T>();
        foreach (var component in Components)
            if (component is T match)
                result.Add(match);
        return result;
    }
}
