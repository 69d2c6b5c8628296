using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Shared team-choice screens (upgrades, camps, roulettes, ...) show one at a time. EnqueueUI puts
/// a screen in line under its id, in id order, ignoring an id already in line; the first in line
/// is shown, and DequeueUI, called when that screen has closed, shows the next one.
/// </summary>
public static class QueueUIStackExtension
{
    private static readonly List<(Ulid Id, ISharedUI UI, GameObject Canvas)> Waiting = new();
    private static ISharedUI _shown;
    private static Ulid _shownId;

    public static void EnqueueUI(this ISharedUI ui, GameObject canvas, Ulid id)
    {
        if (IsShowing && _shownId == id) return;
        foreach (var entry in Waiting)
        {
            if (entry.Id == id) return;
        }
        int index = Waiting.FindIndex(x => x.Id.CompareTo(id) > 0);
        Waiting.Insert(index < 0 ? Waiting.Count : index, (id, ui, canvas));
        ShowNext();
    }

    public static void DequeueUI(this ISharedUI ui)
    {
        Waiting.RemoveAll(x => ReferenceEquals(x.UI, ui));
        if (!ReferenceEquals(_shown, ui)) return;
        _shown = null;
        ShowNext();
    }

    /// <summary>
    /// A shown screen that was destroyed without dequeuing no longer blocks the line.
    /// </summary>
    private static bool IsShowing => _shown != null && (_shown is not UnityEngine.Object obj || obj);

    private static void ShowNext()
    {
        if (IsShowing) return;
        _shown = null;
        while (Waiting.Count > 0)
        {
            var next = Waiting[0];
            Waiting.RemoveAt(0);
            if (next.UI is UnityEngine.Object obj && !obj) continue;
            _shown = next.UI;
            _shownId = next.Id;
            if (next.Canvas) next.Canvas.SetActive(true);
            next.UI.ShowUIAsync().Forget();
            return;
        }
    }
}
