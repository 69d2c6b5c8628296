/*
 * Shows the end-of-game result panel on clients and hides it with a scale-down animation. If the
 * game has started, OnStartClient registers the panel with UIStackManager and shows the shared
 * pointers, then fills in the wave or floor text and the clear time. Hiding through
 * HideResultContainer or through IManagedUI.Hide runs HideResultContainerAsync, which hides the
 * pointer once the animation finishes.
 */
using System;
using R3;
using UnityEngine;
using TMPro;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using Mirror;
using UI.SharedPointers;

public class ResultManager : NetworkBehaviour, IManagedUI
{
    [SerializeField]
    private LanguageText waveText;
    [SerializeField]
    private LanguageText timeText;

    [SerializeField]
    private RectTransform resultContainer;

    public void HideResultContainer()
    {
        if (resultContainer == null)
        {
            return;
        }

        UIStackManager.UnregisterUI(this);

        HideResultContainerAsync().Forget();
    }

    private async UniTask HideResultContainerAsync()
    {
        var container = resultContainer;
        // Clearing the field before the await makes a second HideResultContainer call return early
        // instead of starting another animation.
        resultContainer = null;

        // Scales the local x and y from 1 to 0 over 0.3 seconds with InBack easing.
        await LMotion.Create(Vector2.one, Vector2.zero, 0.3f)
            .WithEase(Ease.InBack)
            .BindToLocalScaleXY(container);

        NetworkSingleton<UI.SharedPointers.ResultSharedPointerManager>.Instance?.HidePointer();
    }

    #region Network Callbacks

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (GameOverHandler.IsGameStarted)
        {
            UIStackManager.PushUI(this);
            NetworkSingleton<ResultSharedPointerManager>.Instance?.ShowPointers();
        }
        if (GameOverHandler.IsUnderworld)
        {
            waveText.Key = LanguageManager.Text("Script_ResultFloor");
            waveText.SetParam(GameOverHandler.FloorCount);
        }
        else
        {
            waveText.Key = LanguageManager.Text("Script_ResultDay");
            waveText.SetParam(GameOverHandler.WaveCount);
        }

        // ClearTime is read as seconds; e.g. 3725 is shown as 01:02:05.
        var result = TimeSpan.FromSeconds(GameOverHandler.ClearTime);

        timeText?.SetParam(result.ToString(@"hh\:mm\:ss"));
    }
    #endregion

    #region IManagedUI Implementation

    Transform IManagedUI.Transform => transform;

    UniTask IManagedUI.Hide()
    {
        return HideResultContainerAsync();
    }

    bool IManagedUI.OnCloseRequested()
    {
        return true;
    }

    void IManagedUI.MoveToFront()
    {
        // Becoming the last sibling draws the panel above its siblings.
        transform.SetAsLastSibling();
    }

    void IManagedUI.OutOfFocus()
    {

    }
    #endregion

    private void OnDisable()
    {
        UIStackManager.UnregisterUI(this);

        if (NetworkSingleton<ResultSharedPointerManager>.IsExist)
            NetworkSingleton<ResultSharedPointerManager>.Instance.HidePointer();
    }

    public override bool Weaved()
    {
        return true;
    }
}
