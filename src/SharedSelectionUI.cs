/*
 * Mirrors one player's pointer interactions on a selectable UI element across all clients and
 * turns a completed click into a selection. Pointer handlers act only while IsAvailable is true
 * and only on the client whose player id equals ConnectionId. They relay through server commands
 * to ClientRpcs, so every client updates the same hover, press and selection flags and plays the
 * same scale animation. A release while hovered marks the element selected, and the server then
 * runs SelectCallback. A server-driven AI path plays the same animation everywhere before invoking
 * that callback.
 */
using System;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;

public class SharedSelectionUI : NetworkBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
{
    public event Action OnSelectedLocal;

    protected Action SelectCallback;
    /// <summary>
    /// Starts at -1 until SetNetworkConnection assigns the id of the player allowed to drive this
    /// element.
    /// </summary>
    protected int ConnectionId = -1;

    protected bool IsAvailable;
    protected bool IsHovered;
    protected bool IsMouseDown;
    protected bool IsSelected;

    public void OnPointerDown(PointerEventData eventData)
    {
        if (!IsAvailable) return;

        // Other clients ignore their own pointer input and see this player's actions only through
        // the Rpcs.
        if (LocalPlayer.Controller.PlayerId == ConnectionId)
        {
            CmdPointerDown();
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (!IsAvailable) return;

        if (LocalPlayer.Controller.PlayerId == ConnectionId)
        {
            CmdPointerEnter();
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (!IsAvailable) return;

        if (LocalPlayer.Controller.PlayerId == ConnectionId)
        {
            CmdPointerExit();
        }
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (!IsAvailable) return;

        if (LocalPlayer.Controller.PlayerId == ConnectionId)
        {
            // Reads the flags set by earlier Rpcs, so the local event fires only once the enter
            // and down Rpcs have already arrived back on this client.
            if (IsHovered && IsMouseDown)
            {
                OnSelectedLocal?.Invoke();
            }

            CmdPointerUp();
        }
    }

    /// <summary>
    /// Authority is not required, so any client may call these; each one only rebroadcasts to all
    /// clients.
    /// </summary>
    [Command(requiresAuthority = false)] void CmdPointerDown() => RpcPointerDown();
    [Command(requiresAuthority = false)] void CmdPointerEnter() => RpcPointerEnter();
    [Command(requiresAuthority = false)] void CmdPointerExit() => RpcPointerExit();
    [Command(requiresAuthority = false)] void CmdPointerUp() => RpcPointerUp();

    [ClientRpc]
    protected virtual void RpcPointerDown()
    {
        if (IsSelected)
        {
            return;
        }

        IsMouseDown = true;
        PointerDownMotion().Forget();
    }

    [ClientRpc]
    protected virtual void RpcPointerEnter()
    {
        IsHovered = true;

        // While pressed, a hover change only updates the flag and the pressed scale of 0.95 is
        // kept until release.
        if (IsMouseDown) return;
        if (IsSelected) return;

        PointerEnterMotion().Forget();
    }

    [ClientRpc]
    protected virtual void RpcPointerExit()
    {
        IsHovered = false;

        if (IsMouseDown) return;
        if (IsSelected) return;

        PointerExitMotion().Forget();
    }

    [ClientRpc]
    protected virtual void RpcPointerUp()
    {
        IsMouseDown = false;

        if (IsSelected) return;

        // No up animation plays here, so a selected element keeps the 0.95 pressed scale; clearing
        // IsAvailable blocks all further input.
        if (IsHovered)
        {
            IsSelected = true;
            IsAvailable = false;

            // Only the server or host runs the callback, so it runs once instead of on every
            // client.
            if (NetworkServer.active)
            {
                //選ばれた
                SelectCallback?.Invoke();
            }

        }
        else
        {
            PointerUpMotion().Forget();
        }
    }

    protected virtual async UniTask PointerDownMotion()
    {
        // Uses unscaled real time, so the animation still plays when the time scale is zero; the z
        // scale stays fixed at 1.
        await LMotion.Create(1f, 0.95f, 0.1f)
            .WithEase(Ease.OutQuad)
            .WithScheduler(MotionScheduler.UpdateRealtime)
            .Bind(transform, static (value, thisTransform) => thisTransform.localScale = new Vector3(value, value, 1f));
    }

    protected virtual async UniTask PointerEnterMotion()
    {
        await LMotion.Create(1f, 1.05f, 0.05f)
            .WithEase(Ease.OutQuad)
            .WithScheduler(MotionScheduler.UpdateRealtime)
            .Bind(transform, static (value, thisTransform) => thisTransform.localScale = new Vector3(value, value, 1f));
    }

    protected virtual async UniTask PointerExitMotion()
    {
        await LMotion.Create(1.05f, 1f, 0.05f)
            .WithEase(Ease.InQuad)
            .WithScheduler(MotionScheduler.UpdateRealtime)
            .Bind(transform, static (value, thisTransform) => thisTransform.localScale = new Vector3(value, value, 1f));
    }

    protected virtual async UniTask PointerUpMotion()
    {
        await LMotion.Create(0.95f, 1f, 0.1f)
            .WithEase(Ease.InQuad)
            .WithScheduler(MotionScheduler.UpdateRealtime)
            .Bind(transform, static (value, thisTransform) => thisTransform.localScale = new Vector3(value, value, 1f));
    }

    /// <summary>
    /// Runs on the server: it tells remote clients to animate, plays the same sequence itself, then
    /// selects once it has finished.
    /// </summary>
    [Server]
    public async UniTask RpcAISelect()
    {
        FakeRpcAISelect();

        await AISelectAsync();

        //選ばれた
        SelectCallback?.Invoke();
    }

    [ClientRpc]
    public void FakeRpcAISelect()
    {
        // A host already animates inside RpcAISelect, so this skip stops the sequence from playing
        // twice.
        if (NetworkServer.active) return;

        AISelectAsync().Forget();
    }

    public async UniTask AISelectAsync()
    {
        await PointerEnterMotion();
        // The second argument ignores the time scale, so with the tweens the sequence lasts about
        // 0.05 + 0.5 + 0.1 + 0.1 = 0.75 seconds.
        await UniTask.WaitForSeconds(0.5f, true);
        await PointerDownMotion();
        await PointerUpMotion();
    }

    public virtual void ResetUI()
    {
        IsHovered = false;
        IsMouseDown = false;
        IsSelected = false;
        IsAvailable = false;

        // A zero scale hides the element, and pointer input stays ignored until IsAvailable is set
        // again.
        transform.localScale = Vector3.zero;
        Vector3 localPosition = transform.localPosition;
        localPosition.y = 0f;
        transform.localPosition = localPosition;
    }

    public void SetNetworkConnection(int connection)
    {
        ConnectionId = connection;
    }
}
