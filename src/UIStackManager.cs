using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using R3;

/// <summary>
/// The stack of open managed UIs (menus, popups). The top one has focus; PopUI asks it to close
/// and hides it, and the one below comes to the front again.
/// </summary>
public static class UIStackManager
{
    private static readonly List<IManagedUI> Stack = new();
    private static readonly ReactiveProperty<IManagedUI> Top = new();

    public static ReadOnlyReactiveProperty<IManagedUI> TopUI => Top;

    public static bool IsUIStackActive => Stack.Count > 0;

    public static void PushUI(IManagedUI ui)
    {
        Stack.Remove(ui);
        if (Stack.Count > 0) Stack[^1].OutOfFocus();
        Stack.Add(ui);
        ui.MoveToFront();
        Top.Value = ui;
    }

    public static void PopUI()
    {
        if (Stack.Count == 0) return;
        var ui = Stack[^1];
        if (!ui.OnCloseRequested()) return;
        UnregisterUI(ui);
        ui.Hide().Forget();
    }

    /// <summary>Takes the UI off the stack without hiding it (e.g. it closed itself).</summary>
    public static void UnregisterUI(IManagedUI ui)
    {
        var wasTop = Stack.Count > 0 && Stack[^1] == ui;
        Stack.Remove(ui);
        if (!wasTop) return;
        if (Stack.Count > 0) Stack[^1].MoveToFront();
        Top.Value = Stack.Count > 0 ? Stack[^1] : null;
    }
}
