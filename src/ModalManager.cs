using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Modal messages shown one at a time, in order: a text (a language key, or text already
/// translated) with optional confirm and cancel callbacks, answered through Close. A separate
/// loading message covers waits.
/// </summary>
public static class ModalManager
{
    private static readonly Queue<ModalData> Modals = new();

    /// <summary>The loading message on screen, or null.</summary>
    public static string LoadingText { get; private set; }

    public static void ShowModal(string text, Action onConfirm = null, Action onCancel = null)
    {
        var modal = new ModalData { Text = LanguageManager.Text(text), OnConfirm = onConfirm, OnCancel = onCancel };
        Modals.Enqueue(modal);
        if (Modals.Count == 1) Debug.Log($"[Modal] {modal.Text}");
    }

    /// <summary>Completes with true when the modal is confirmed, false when cancelled.</summary>
    public static UniTask<bool> ShowModalAsync(string text)
    {
        var answer = new UniTaskCompletionSource<bool>();
        ShowModal(text, () => answer.TrySetResult(true), () => answer.TrySetResult(false));
        return answer.Task;
    }

    /// <summary>Answers the current modal and shows the next one.</summary>
    public static void Close(bool confirm)
    {
        if (Modals.Count == 0) return;
        var modal = Modals.Dequeue();
        if (Modals.Count > 0) Debug.Log($"[Modal] {Modals.Peek().Text}");
        (confirm ? modal.OnConfirm : modal.OnCancel)?.Invoke();
    }

    public static void ShowLoadingModal(string text)
    {
        LoadingText = LanguageManager.Text(text);
        Debug.Log($"[Loading] {LoadingText}");
    }

    public static void HideLoadingModal() => LoadingText = null;

    public static UniTask HideLoadingModalAsync()
    {
        HideLoadingModal();
        return UniTask.CompletedTask;
    }
}
