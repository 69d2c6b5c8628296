/*
 * Mirrors a SelectableProxy's hover, press and submit across peers with Mirror, and supplies a
 * flat visual proxy. SelectableProxyNetworkSync is one of the proxy's ISelectableProxy children:
 * it sends each callback as a ClientRpc from the server when isServerOnly is set, or as a Command
 * from the owning client that the server relays as a ClientRpc. Receiving peers call SetIsHovered,
 * SetIsDown or NotifySubmit on their own, locally disabled SelectableProxy, which updates that
 * peer's visuals. UISelectableFlat reacts to the same callbacks by tweening scale and swapping
 * background, text and outline state.
 */
using System;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

[RequireComponent(typeof(SelectableProxy))]
public class SelectableProxyNetworkSync : NetworkBehaviour, ISelectableProxy
{
    /// <summary>
    /// True lets only the server handle input and broadcast; false lets only the owning client do
    /// so.
    /// </summary>
    [SerializeField] private bool isServerOnly = true;
    
    private SelectableProxy _selectableProxy;
    
    private void Awake()
    {
        _selectableProxy = GetComponent<SelectableProxy>();
        // Local input stays on one peer, the server or the owner; every other peer only replays
        // synced state.
        _selectableProxy.enabled = isServerOnly ? isServer : isOwned;
        if (_selectableProxy == null)
        {
            Debug.LogError(
                $"SelectableProxy component is missing on the GameObject.");
        }
        
    }

    public override void OnStartClient()
    {
        _selectableProxy = GetComponent<SelectableProxy>();
        // Applies the same rule again when the object starts on a client.
        _selectableProxy.enabled = isServerOnly ? isServer : isOwned;
    }

    public override void OnStopClient()
    {
        // Stopping the client turns off local input handling whatever the role.
        _selectableProxy.enabled = false;
    }

    public void OnHover()
    {
        SyncIsHovered(true);
    }

    public void OnUnHover()
    {
        SyncIsHovered(false);
    }

    public void OnDown()
    {
        SyncIsDown(true);
    }

    public void OnUp()
    {
        SyncIsDown(false);
    }

    public void OnSubmit()
    {
        SyncOnSubmit();
    }

    private void SyncIsDown(bool isDown)
    {
        // The server in server-only mode broadcasts directly and an owner-mode peer goes through a
        // Command; a non-server peer in server-only mode sends nothing, so replayed state does not
        // echo back.
        if (isServerOnly && isServer)
        {
            RpcSyncIsDown(isDown);
        }
        else if(!isServerOnly)
        {
            CmdSyncIsDown(isDown);
        }
    }
    
    private void SyncIsHovered(bool isHovered)
    {
        if (isServerOnly && isServer)
        {
            RpcSyncIsHovered(isHovered);
        }
        else if(!isServerOnly)
        {
            CmdSyncIsHovered(isHovered);
        }
    }
    
    private void SyncOnSubmit()
    {
        if (isServerOnly && isServer)
        {
            RpcSyncOnSubmit();
        }
        else if(!isServerOnly)
        {
            CmdSyncOnSubmit();
        }
    }

    /// <summary>
    /// Runs on the server and relays the value to all clients; Mirror accepts Commands only from
    /// the owning client by default.
    /// </summary>
    [Command]
    // ReSharper disable once ParameterHidesMember
    private void CmdSyncIsDown(bool isDown)
    {
        RpcSyncIsDown(isDown);
    }
    
    [Command]
    // ReSharper disable once ParameterHidesMember
    private void CmdSyncIsHovered(bool isHovered)
    {
        RpcSyncIsHovered(isHovered);
    }
    
    [Command]
    // ReSharper disable once ParameterHidesMember
    private void CmdSyncOnSubmit()
    {
        RpcSyncOnSubmit();
    }

    [ClientRpc]
    // ReSharper disable once ParameterHidesMember
    private void RpcSyncIsDown(bool isDown)
    {
        // The peer that produced the state already applied it locally, so it is skipped: the host
        // in server-only mode, or the owner otherwise.
        if (isServerOnly && isServer)
        {
            return;
        }
        
        if (!isServerOnly && isOwned)
        {
            return;
        }
        
        // SetIsDown pushes straight to the proxies, so this works while this peer's
        // SelectableProxy is disabled.
        _selectableProxy.SetIsDown(isDown);
    }
    
    [ClientRpc]
    // ReSharper disable once ParameterHidesMember
    private void RpcSyncIsHovered(bool isHovered)
    {
        if (isServerOnly && isServer)
        {
            return;
        }
        
        if (!isServerOnly && isOwned)
        {
            return;
        }
        
        _selectableProxy.SetIsHovered(isHovered);
    }
    
    [ClientRpc]
    // ReSharper disable once ParameterHidesMember
    private void RpcSyncOnSubmit()
    {
        if (isServerOnly && isServer)
        {
            return;
        }
        
        if (!isServerOnly && isOwned)
        {
            return;
        }
        
        // Gives remote peers the same OnSubmitEvent and proxy callbacks as a local click, with
        // IsDown cleared first.
        _selectableProxy.NotifySubmit();
    }
}


/// <summary>
/// Visual ISelectableProxy: hover and press recolor background and texts, toggle the outline and
/// play short scale tweens on hoverScaleTarget.
/// </summary>
[RequireComponent(typeof(SelectableProxy))]
public class UISelectableFlat : MonoBehaviour, ISelectableProxy
{
    [SerializeField] private Color defaultColor = Color.white;
    [SerializeField] private Color hoverColor = Color.white;
    /// <summary>
    /// Labels recolored together with text on every hover, unhover and press.
    /// </summary>
    [SerializeField] private TMPro.TMP_Text[] extraTexts = { };

    
    [SerializeField] private Color defaultTextColor = Color.white;
    [SerializeField] private Color hoverTextColor = Color.black;
    
    
    /// <summary>
    /// Used without a null check in each color change, so it must be assigned.
    /// </summary>
    [SerializeField] private Image background;


    [SerializeField]
    private RectTransform hoverOutlineContainer;


    /// <summary>
    /// Press and unhover tween from this scale back to 1; hover derives a smaller target from it.
    /// </summary>
    [SerializeField] private float tweenScale = 1.05f;
    [SerializeField] private AnimationCurve hoverCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
    [SerializeField] private AnimationCurve selectCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
    [SerializeField] private AnimationCurve unHoverCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
    [SerializeField] private LanguageText text;
    [SerializeField] private RectTransform hoverScaleTarget;

    /// <summary>
    /// Invoked from OnSubmit after the owning SelectableProxy raises its submit.
    /// </summary>
    public Action OnSubmitEvent;
    public void OnUnHover()
    {
        if (hoverScaleTarget)
        {
            // The destroy token stops the tween if this component is destroyed mid-animation.
            hoverScaleTarget.DOScale(Vector3.one, 0.15f).From(Vector3.one * tweenScale)
                .SetEase(unHoverCurve)
                .WithCancellation(destroyCancellationToken);
        }

        background.color = defaultColor;
        if (text != null)
        {
            text.TextColor = defaultTextColor;
        }

        foreach (var t in extraTexts)
        {
            t.color = defaultTextColor;
        }

        if (hoverOutlineContainer)
        {
            hoverOutlineContainer.gameObject.SetActive(false);
        }
    }

    public void OnDown()
    {
        if (hoverScaleTarget)
        {
            hoverScaleTarget.DOScale(Vector3.one, 0.15f).From(Vector3.one * tweenScale)
                .SetEase(selectCurve)
                .WithCancellation(destroyCancellationToken);
        }


        background.color = hoverColor;
        if (text != null)
        {
            text.TextColor = hoverTextColor;
        }

        foreach (var t in extraTexts)
        {
            t.color = hoverTextColor;
        }
    }

    /// <summary>
    /// Nothing to undo here, since SelectableProxy calls OnHover or OnUnHover right after each
    /// release.
    /// </summary>
    public void OnUp()
    {
    }

    public void OnSubmit()
    {
        OnSubmitEvent?.Invoke();
    }

    public void OnHover()
    {
        if (hoverScaleTarget)
        {
            // Target is 1 + 0.4 × (1 − tweenScale); with the default 1.05 that gives 0.98, so
            // hover shrinks slightly from 1 over 0.1 s.
            hoverScaleTarget.DOScale(Vector3.one * (1 + 0.4f * (1 - tweenScale)),
                    0.1f)
                .From(Vector3.one)
                .SetEase(hoverCurve)
                .WithCancellation(destroyCancellationToken);
        }

        background.color =  hoverColor;
        if (text != null)
        {
            text.TextColor = hoverTextColor;
        }

        foreach (var t in extraTexts)
        {
            t.color = hoverTextColor;
        }

        if (hoverOutlineContainer)
        {
            hoverOutlineContainer.gameObject.SetActive(true);
        }
    }

    private void OnDisable()
    {
        // Resets this object's own transform scale and the background color.
        transform.localScale = Vector3.one;
        background.color = defaultColor;
    }
}
