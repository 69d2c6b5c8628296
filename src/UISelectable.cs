/*
 * Turns a Unity Selectable into a button whose hover, show, hide and select visuals run through a
 * child Animator when one exists, or otherwise through DOTween scale and rotation tweens on
 * transitionTarget. Pointer, selection and interactable changes publish hover and unhover events
 * on eventBroadCaster. The HoverAnimation and UnHoverAnimation handlers subscribed in OnEnable are
 * what set _isHovered and play the effects. Submit input, or a left-button release while hovered,
 * raises OnSubmitEvent, and OnDespawned and Clear return the instance to an idle state.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using CyvaVan.Util;
using R3;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UISelectable : Selectable, ISubmitHandler, ISelectHandler, IPoolDespawn
{
    [SerializeField]
    public UIEventBroadCaster eventBroadCaster;
    [SerializeField] private RectTransform transitionTarget;
    private CanvasGroup _canvasGroup;
    private Animator _animator;
    /// <summary>
    /// The first access searches this object and its children, and later accesses reuse the cached
    /// result; while the search finds nothing, every access searches again.
    /// </summary>
    private Animator Animator => _animator = _animator ? _animator : GetComponentInChildren<Animator>();

    /// <summary>
    /// Clear sets this to null, so each subscriber must add its handler again after every Clear.
    /// </summary>
    public Action OnSubmitEvent;
    /// <summary>
    /// Set only by HoverAnimation and UnHoverAnimationAsync, and reset by OnDisable, ResetUI and
    /// Clear; it stops repeated hover effects and gates click submission in OnPointerUp.
    /// </summary>
    private bool _isHovered = false;
    private LazyResource<UIBlinkEffect> _blinkEffectPrefab = new("Prefab/BlinkEffect");
    private UIBlinkEffect _blinkEffect;
    
    public static readonly float HideDelay = 0.33334f;

    /// <summary>
    /// These hold the event names actually subscribed in OnEnable, so OnDisable unsubscribes those
    /// same names even if an override of HoverEvent or UnHoverEvent returns something else by then.
    /// </summary>
    private string _registerHoverEventName;
    private string _registerUnHoverEventName;
    
    protected virtual string HoverEvent => "Hover";
    protected virtual string UnHoverEvent => "UnHover";
    
    /// <summary>
    /// Only a real change of state has an effect. Losing interactability while hovered clears the
    /// hover. Gaining it while the mouse already rests over the element, outside gamepad input,
    /// starts the hover, since a pointer that didn't move raises no new pointer-enter.
    /// </summary>
    public void SetInteractable(bool value)
    {
        bool prevState = interactable;
        interactable = value;

        if (prevState && !interactable)
        {
            if (_isHovered)
            {
                eventBroadCaster?.BroadcastToOthers(UnHoverEvent);
            }
        }
        else if (!prevState && interactable)
        {
            if (!_isHovered && InputManager.InputType.Value != InputType.Gamepad)
            {
                if (IsPointerOverThisObject())
                {
                    eventBroadCaster?.BroadcastToOthers(HoverEvent);
                }
            }
        }
    }

    /// <summary>
    /// Raycasts the current mouse position through every raycaster of the active EventSystem. It
    /// returns true if any hit is this transform or a descendant, because Transform.IsChildOf also
    /// counts the transform itself, and returns false when there is no EventSystem.
    /// </summary>
    private bool IsPointerOverThisObject()
    {
        if (!EventSystem.current)
        {
            return false;
        }

        // 새 Pointer Data와 결과 리스트
        PointerEventData pointerData = new PointerEventData(EventSystem.current)
        {
            position = Input.mousePosition
        };
        List<RaycastResult> results = new List<RaycastResult>();

        // 모든 레이캐스터에서 결과 수집
        EventSystem.current.RaycastAll(pointerData, results);

        // 결과 중 이 UI 요소의 자식(혹은 자신)이 포함되어 있는지 확인
        foreach (var result in results)
        {
            if (result.gameObject.transform.IsChildOf(transform))
            {
                return true;
            }
        }

        return false;
    }

    protected override void Awake()
    {
        base.Awake();
        // Turns off Selectable's built-in colour, sprite and animation transitions so they don't
        // compete with the hover visuals.
        transition = Transition.None;
        _canvasGroup = transitionTarget.GetComponent<CanvasGroup>();
        if (Animator != null)
        {
            // Keeps animated values when the object is disabled, and plays on unscaled time so the
            // animations still run while the time scale is zero.
            Animator.writeDefaultValuesOnDisable = false;
            Animator.updateMode = AnimatorUpdateMode.UnscaledTime;
        }

        // The blink effect is created once, as a child of transitionTarget, and is skipped when
        // the prefab doesn't load or no target is set.
        if (_blinkEffect != null || _blinkEffectPrefab.Value == null || transitionTarget == null)
        {
            return;
        }
        _blinkEffect = Instantiate(_blinkEffectPrefab.Value, transitionTarget);
        _blinkEffect.transform.localScale = Vector3.one;
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        if (Animator != null)
        {
            // Rebind followed by a zero-length Update snaps the animator straight to its default
            // state, so the element doesn't reappear partway through a hover or hide.
            Animator.Rebind();
            Animator.Update(0f);
        }
        
        eventBroadCaster?.On(HoverEvent, HoverAnimation);
        eventBroadCaster?.On(UnHoverEvent, UnHoverAnimation);
        _registerHoverEventName = HoverEvent;
        _registerUnHoverEventName = UnHoverEvent;
        
        if (interactable && !_isHovered && InputManager.InputType.Value != InputType.Gamepad)
        {
            if (IsPointerOverThisObject())
            {
                eventBroadCaster?.BroadcastToOthers(HoverEvent);
            }
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (_registerHoverEventName != null)
        {
            eventBroadCaster?.UnSubscribe(_registerHoverEventName, HoverAnimation);
        }
        if (_registerUnHoverEventName != null)
        {
            eventBroadCaster?.UnSubscribe(_registerUnHoverEventName, UnHoverAnimation);
        }

        if (_isHovered)
        {
            UnHoverAnimation();
        }
        
        // Puts the tween path's scale back to 1 at once and clears the flag, so the next enable
        // starts unhovered.
        transitionTarget.localScale = Vector3.one;
        _isHovered = false;
    }

    /// <summary>
    /// Runs the disable and enable steps again to move the broadcaster subscriptions onto the
    /// current event names. It does nothing when the component is disabled, and it enables again
    /// only when the object is active in the hierarchy.
    /// </summary>
    protected void ResetEvents()
    {
        bool shouldActivate = enabled;
        if (shouldActivate)
        {
            OnDisable();
        }

        if (shouldActivate && gameObject.activeInHierarchy)
        {
            OnEnable();
        }
    }

    public override void OnSelect(BaseEventData eventData)
    {
        if (!interactable)
        {
            return;
        }
        base.OnSelect(eventData);
    }

    /// <summary>
    /// When selection moves away, for example through gamepad navigation, a hover held by this
    /// element is cleared.
    /// </summary>
    public override void OnDeselect(BaseEventData eventData)
    {
        base.OnDeselect(eventData);
        if (_isHovered)
        {
            eventBroadCaster?.BroadcastToOthers(UnHoverEvent);
        }
    }

    public override void OnPointerEnter(PointerEventData eventData)
    {
        if (!interactable || InputManager.InputType.Value == InputType.Gamepad)
        {
            return;
        }
        base.OnPointerEnter(eventData);
        eventBroadCaster?.BroadcastToOthers(HoverEvent);
    }

    public override void OnPointerExit(PointerEventData eventData)
    {
        // Under gamepad input an exit still passes while the element is hovered, so a hover left
        // over from mouse use can be cleared.
        if (!interactable || (InputManager.InputType.Value == InputType.Gamepad && !_isHovered))
        {
            return;
        }
        base.OnPointerExit(eventData);
        eventBroadCaster?.BroadcastToOthers(UnHoverEvent);
    }

    /// <summary>
    /// A repeat call while already hovered returns early. Without an Animator, the target tilts
    /// from zero to 15 degrees on X and Y over 0.1 s while X scales to 1.15 over 0.13 s and Y over
    /// 0.1 s. It then tilts back to zero over 0.07 s after a 0.1 s delay, all on unscaled time.
    /// </summary>
    private void HoverAnimation()
    {
        if (_isHovered)
        {
            return;
        }
        _isHovered = true;
        if (Animator != null)
        {
            Animator.SetBool(AnimatorHash.Hover, _isHovered);
        }
        else
        {
            transitionTarget
                .DORotate(new Vector3(15, 15), 0.1f).From(Vector3.zero)
                .SetEase(Ease.InOutSine).SetUpdate(true);
            transitionTarget.DOScaleX(1.15f, 0.13f)
                .SetEase(Ease.OutSine).SetUpdate(true);
            transitionTarget.DOScaleY(1.15f, 0.1f)
                .SetEase(Ease.OutSine).SetUpdate(true);
            transitionTarget
                .DORotate(new Vector3(0, 0), 0.07f)
                .SetDelay(0.1f)
                .SetEase(Ease.InOutSine).SetUpdate(true);
        }
        _blinkEffect?.Blink().Forget();

        if (MonoSingleton<SoundManager>.Instance != null)
        {
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                SoundEnum = SoundEnum.Button_Hover,
                AudioType = AudioType.UISFX,
                Volume = 1,
                Position = LocalPlayer.Player != null ? LocalPlayer.Player.CenterPos : transform.position,
                AudioRolloffMode = AudioRolloffMode.Custom,
            });
        }
    }

    private void UnHoverAnimation()
    {
        UnHoverAnimationAsync().Forget();
    }
    
    /// <summary>
    /// The unhover is applied after two TimeUpdate yields, and is skipped if _isHovered has already
    /// become false by then, for example after Clear.
    /// </summary>
    private async UniTask UnHoverAnimationAsync()
    {
        await UniTask.Yield(PlayerLoopTiming.TimeUpdate);
        await UniTask.Yield(PlayerLoopTiming.TimeUpdate);
        if (!_isHovered)
            return;
        _isHovered = false;
        if (Animator != null)
        {
            Animator.SetBool(AnimatorHash.Hover, _isHovered);
        }
        else
        {
            transitionTarget.DOScale(Vector3.one, 0.1f)
                .SetEase(Ease.OutSine).SetUpdate(true);
        }
        _blinkEffect?.ReverseBlink().Forget();
    }

    /// <summary>
    /// Sets the hidden starting state: zero scale and rotation on the tween path, or zero alpha on
    /// the target's CanvasGroup on the Animator path.
    /// </summary>
    public void ResetUI()
    {
        if (Animator == null)
        {
            transitionTarget.localScale = Vector3.zero;
            transitionTarget.localEulerAngles = Vector3.zero;
        }
        else if (_canvasGroup != null)
        {
            _canvasGroup.alpha = 0;
        }

        _isHovered = false;
    }

    /// <summary>
    /// On the tween path, X grows from 0.4 to 1 over 0.225 s while two chained Y steps, 0.95 to 1.2
    /// and then 1.2 to 1, take 0.1125 s each. Both axes therefore end together at 0.225 s.
    /// </summary>
    public async UniTask ShowAnimation(CancellationSource cancellationTokenSource)
    {
        CancellationToken cancellationToken = cancellationTokenSource.Token;
        if (Animator != null)
        {
            Animator.SetTrigger(AnimatorHash.Show);
            await UniTask.WaitForSeconds(HideDelay, true, PlayerLoopTiming.Update, cancellationToken);
        }
        else
        {
            transitionTarget.localScale = Vector3.zero;
            transitionTarget.DOScaleX(1f, 0.225f).From(0.4f)
                .SetEase(Ease.InQuad).SetUpdate(true)
                .WithCancellation(cancellationToken);
            await transitionTarget.DOScaleY(1.2f, 0.1125f).From(0.95f)
                .SetEase(Ease.OutQuad).SetUpdate(true)
                .WithCancellation(cancellationToken);
            await transitionTarget.DOScaleY(1f, 0.1125f).From(1.2f)
                .SetEase(Ease.InQuad).SetUpdate(true)
                .WithCancellation(cancellationToken);
        }
    }
    
    public async UniTask HideAnimation(CancellationSource cancellationTokenSource)
    {
        CancellationToken cancellationToken = cancellationTokenSource.Token;
        if (Animator != null)
        {
            Animator.SetTrigger(AnimatorHash.Hide);
            await UniTask.WaitForSeconds(HideDelay, true, PlayerLoopTiming.Update, cancellationToken);
        }
        else
        {
            await transitionTarget.DOScale(Vector2.zero, 0.25f)
                .SetEase(Ease.InQuad).SetUpdate(true)
                .WithCancellation(cancellationToken);
        }
    }

    /// <summary>
    /// Hides all shared pointers first. On the tween path, X narrows from 0.95 to 0.4 over 0.225 s
    /// while Y rises from 0.95 to 1.2, then starts again from 1.1 and collapses to 0; the click
    /// sound plays after the last awaited step.
    /// </summary>
    public async UniTask SelectAnimation(CancellationSource cancellationTokenSource)
    {
        CancellationToken cancellationToken = cancellationTokenSource.Token;
        NetworkSingleton<UI.SharedPointers.SharedPointerManager>.Instance.HideAll();
        if (Animator != null)
        {
            Animator.SetTrigger(AnimatorHash.Select);
            await UniTask.WaitForSeconds(HideDelay, true, PlayerLoopTiming.Update, cancellationToken);
        }
        else
        {
            transitionTarget.DOScaleX(0.4f, 0.225f).From(0.95f)
                .SetEase(Ease.InQuad).SetUpdate(true).WithCancellation(cancellationToken);
            await transitionTarget.DOScaleY(1.2f, 0.1125f).From(0.95f)
                .SetEase(Ease.OutQuad).SetUpdate(true).WithCancellation(cancellationToken);
            await transitionTarget.DOScaleY(0, 0.1125f).From(1.1f)
                .SetEase(Ease.InQuad).SetUpdate(true).WithCancellation(cancellationToken);
        }

        if (MonoSingleton<SoundManager>.Instance != null)
        {
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                SoundEnum = SoundEnum.ButtonClick,
                AudioType = AudioType.UISFX,
                MinDistance = 0.1f,
                MaxDistance = 1000,
                Volume = 1,
                Position = LocalPlayer.Player != null ? LocalPlayer.Player.CenterPos : transform.position,
                AudioRolloffMode = AudioRolloffMode.Custom,
            });
        }
    }

    /// <summary>
    /// Resets the element without animating. It sets the animator's Hover to false when the
    /// animator has a controller and is active; otherwise it kills running tweens without
    /// completing them and restores scale 1 and zero rotation.
    /// </summary>
    public void Clear()
    {
        _isHovered = false;
        OnSubmitEvent = null;
        if (Animator?.runtimeAnimatorController != null && Animator.gameObject.activeInHierarchy)
        {
            Animator.SetBool(AnimatorHash.Hover, false);
        }
        else
        {
            transitionTarget.DOKill(false);
            transitionTarget.localScale = Vector3.one;
            transitionTarget.localEulerAngles = Vector3.zero;
        }
    }

    /// <summary>
    /// Reached both through the event system's submit input and from OnPointerUp.
    /// </summary>
    public void OnSubmit(BaseEventData eventData)
    {
        if (!interactable)
        {
            return;
        }
        OnSubmitEvent?.Invoke();
    }

    /// <summary>
    /// A left-button release counts as a click only while the element is hovered and interactable
    /// and input isn't gamepad. Every path still calls the base method, so Selectable releases its
    /// pressed state.
    /// </summary>
    public override void OnPointerUp(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left)
        {
            base.OnPointerUp(eventData);
            return;
        }
        if (!interactable || InputManager.InputType.Value == InputType.Gamepad)
        {
            base.OnPointerUp(eventData);
            return;
        }
        
        if (_isHovered)
        {
            OnSubmit(eventData);
        }
        base.OnPointerUp(eventData);
    }

    /// <summary>
    /// When the element is interactable, SetInteractable(false) broadcasts the unhover; otherwise a
    /// leftover hover is undone directly before Clear resets everything.
    /// </summary>
    public void OnDespawned()
    {
        if (interactable)
        {
            SetInteractable(false);
        }
        else if (_isHovered)
        {
            UnHoverAnimation();
        }
        
        Clear();
    }
}
