/*
 * Turns a Unity Selectable into a reactive button whose hover, press and submit state drive each
 * ISelectableProxy found on its object and children. Awake derives IsInteractable from the
 * component's own enabled flag and, when one exists, a parent SelectableGroup's condition, then
 * builds IsHovered and IsCanSubmit on top of it. Start wires the shared UI click action, so a
 * press while hovered sets IsDown and a release while IsCanSubmit holds raises OnSubmitEvent.
 * Pointer and selection callbacks only write _isHovered, while SetIsDown, SetIsHovered and
 * NotifySubmit let outside code push state in directly. Start relies on Awake having built the
 * derived properties.
 */
using System;
using _02.Scripts.Util;
using R3;
using R3.Triggers;
using Script.Runtime;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using ZLinq;

public class SelectableProxy : Selectable
{
    /// <summary>
    /// Nearest SelectableGroup on this object or a parent, inactive ones included; when there is
    /// none, only _isEnabled gates interaction.
    /// </summary>
    private SelectableGroup _selectableGroup;
    /// <summary>
    /// Once Start has subscribed, each execution forwards to the child proxies and then to the
    /// OnSubmit UnityEvent.
    /// </summary>
    public readonly ReactiveCommand OnSubmitEvent = new();

    public readonly ReactiveProperty<bool> IsDown = new(false);
    private readonly ReactiveProperty<bool> _isEnabled = new(false);
    /// <summary>
    /// Raw hover flag from pointer or selection; the public IsHovered reports it only while the
    /// button is interactable.
    /// </summary>
    private readonly ReactiveProperty<bool> _isHovered = new(false);

    public ReadOnlyReactiveProperty<bool> IsHovered { get; private set; }
    public ReadOnlyReactiveProperty<bool> IsInteractable { get; private set; }
    public ReadOnlyReactiveProperty<bool> IsCanSubmit { get; private set; }
    /// <summary>
    /// Collected once in Awake, so proxies added under this object later are not called.
    /// </summary>
    private ISelectableProxy[] _selectableProxies = Array.Empty<ISelectableProxy>();
    /// <summary>
    /// Set after Start subscribes to OnSubmitEvent; NotifySubmit checks it so the proxies and
    /// OnSubmit are not called a second time.
    /// </summary>
    private bool _isSubmitSubscribed;

    public UnityEngine.Events.UnityEvent OnSubmit = new();


    /// <summary>
    /// Calls the proxies directly instead of waiting on subscriptions, so visuals follow even while
    /// the component is disabled and IsInteractable is false, as on peers driven by
    /// SelectableProxyNetworkSync.
    /// </summary>
    public void SetIsDown(bool isDown)
    {
        IsDown.Value = isDown;
        if (isDown)
        {
            foreach (var selectableProxy in _selectableProxies)
            {
                selectableProxy.OnDown();
            }
        }
        else
        {
            foreach (var selectableProxy in _selectableProxies)
            {
                selectableProxy.OnUp();
            }
        }
    }

    public void SetIsHovered(bool isHovered)
    {
        // Writing _isHovered alone would not reach the proxies while IsInteractable is false,
        // because IsHovered is gated by it; the loops below cover that case.
        _isHovered.Value = isHovered;
        if (isHovered)
        {
            foreach (var selectableProxy in _selectableProxies)
            {
                selectableProxy.OnHover();
            }
        }
        else
        {
            foreach (var selectableProxy in _selectableProxies)
            {
                selectableProxy.OnUnHover();
            }
        }
    }

    public void NotifySubmit()
    {
        // Clearing IsDown first matches the release path in Start, so a remote submit also ends
        // any pressed state.
        IsDown.Value = false;
        OnSubmitEvent.Execute(Unit.Default);
        // Before Start, nothing forwards OnSubmitEvent, so the UnityEvent and proxies are invoked
        // here directly; afterwards this return avoids a duplicate call.
        if (_isSubmitSubscribed) return;
        OnSubmit.Invoke();
        foreach (var selectableProxy in _selectableProxies)
        {
            selectableProxy.OnSubmit();
        }
    }

    protected override void Awake()
    {
        base.Awake();

        _selectableGroup = GetComponentInParent<SelectableGroup>(true);
        _selectableProxies = GetComponentsInChildren<ISelectableProxy>(true);
        if (_selectableGroup != null)
        {
            // Both sides must be true: an enabled button whose group condition is false stays
            // non-interactable, and DistinctUntilChanged drops repeats so later stages react only
            // to real changes.
            IsInteractable =
                _isEnabled.CombineLatest(_selectableGroup.IsEnabledCondition,
                        (isEnabled, isParentEnabled) => isEnabled && isParentEnabled)
                    .DistinctUntilChanged()
                    .ToReadOnlyReactiveProperty();
        }
        else
        {
            IsInteractable = _isEnabled.DistinctUntilChanged().ToReadOnlyReactiveProperty();
        }

        // Hover counts only while interactable, so disabling the button or its group also clears
        // the visible hover.
        IsHovered = _isHovered.CombineLatest(IsInteractable, (isHovered, isInteractable) => isHovered && isInteractable)
            .DistinctUntilChanged()
            .ToReadOnlyReactiveProperty();

        // Gates the release path in Start: a button-up submits only while the hover is still on an
        // interactable button.
        IsCanSubmit = IsInteractable.CombineLatest(IsHovered, (isInteractable, isHovered) => isInteractable && isHovered)
            .DistinctUntilChanged()
            .ToReadOnlyReactiveProperty();

        // Entering hover also plays the hover sound; leaving it only resets the proxies.
        IsHovered.Subscribe(_selectableProxies, (isHovered, selectableProxies) =>
        {
            if (isHovered)
            {
                foreach (var selectableProxy in selectableProxies)
                {
                    selectableProxy.OnHover();
                }

                SoundManager.Instance.PlaySound(new SoundData()
                {
                    SoundEnum = SoundEnum.Button_Hover,
                    AudioType = AudioType.UISFX,
                    Volume = 1f
                });
            }
            else
            {
                foreach (var selectableProxy in selectableProxies)
                {
                    selectableProxy.OnUnHover();
                }
            }
        }
        );

        // The click sound plays on every change of IsDown to true, whether it comes from input,
        // SetIsDown or any other writer.
        IsDown.Subscribe(x =>
        {
            if (x)
            {
                SoundManager.Instance.PlaySound(new SoundData()
                {
                    SoundEnum = SoundEnum.ButtonClick,
                    AudioType = AudioType.UISFX,
                    Volume = 1f
                });
            }
        });
    }

    protected override void Start()
    {
        base.Start();

        // 先訂閱 On Input，這邊的優先度最高
        Controls.Instance.UI.Click.ButtonDownAsObservable()
            .Where(IsInteractable, (_, isInteractable) => isInteractable.CurrentValue)
            .Where(IsHovered, (_, isHovered) => isHovered.CurrentValue)
            .Select(_ => Unit.Default)
            .Subscribe(IsDown, (_, isDown) =>
            {
                // A press counts only when the button is interactable and hovered; presses
                // elsewhere leave IsDown untouched.
                isDown.Value = true;
            }).AddTo(this);


        // Releasing submits only if IsCanSubmit still holds, so moving off the button before
        // letting go cancels the click.
        Controls.Instance.UI.Click.ButtonUpAsObservable()
            .Where(IsCanSubmit, (_, isCanSubmit) => isCanSubmit.CurrentValue)
            .Select(_ => Unit.Default)
            .Subscribe(this, (unit, state) =>
            {
                state.IsDown.Value = false;
                state.OnSubmitEvent.Execute(unit);
            }).AddTo(this);



        // Losing hover while held drops the press, so the button is not left down after a release
        // elsewhere.
        IsHovered.Where(x => !x)
            .Subscribe(IsDown, (_, isDown) =>
            {
                isDown.Value = false;
            }
        );



        // Visual
        IsDown.Subscribe(this, (isDown, state) =>
        {
            if (isDown)
            {
                foreach (var proxy in state._selectableProxies)
                {
                    proxy.OnDown();
                }
            }
            else
            {
                foreach (var proxy in state._selectableProxies)
                {
                    proxy.OnUp();
                }

                // After release the visual falls back to hover or idle from the raw _isHovered,
                // because OnUp alone need not restore it; UISelectableFlat's OnUp is empty.
                if (state._isHovered.Value)
                {
                    foreach (var selectableProxy in state._selectableProxies)
                    {
                        selectableProxy.OnHover();
                    }
                }
                else
                {
                    foreach (var selectableProxy in state._selectableProxies)
                    {
                        selectableProxy.OnUnHover();
                    }
                }
            }
        });

        IsInteractable.Subscribe(this, (isInteractable, state) =>
        {
            // Copies the combined state into Selectable.interactable so the base class's
            // transitions follow the group condition as well.
            state.interactable = isInteractable;
        });


        //OnSubmit
        OnSubmitEvent.Subscribe(this, (_, state) =>
        {
            foreach (var proxy in state._selectableProxies)
            {
                proxy.OnSubmit();
            }

            state.OnSubmit.Invoke();
        });
        _isSubmitSubscribed = true;

        // Each change of input device type recomputes hover from the EventSystem's current
        // selection; switching to a gamepad keeps the selected button highlighted, and a button
        // that is not selected loses hover.
        InputManager.InputType.DistinctUntilChanged().Subscribe(OnInputTypeChanged).AddTo(this);

        // OnEnable normally sets this already; the write is skipped by the property if the value
        // is unchanged.
        _isEnabled.Value = true;
    }

    private void OnInputTypeChanged(InputType inputType)
    {
        // Returns when no EventSystem exists or this component has been destroyed.
        if (!EventSystem.current || !this)
        {
            return;
        }

        _isHovered.Value = EventSystem.current.currentSelectedGameObject == gameObject;
    }


    public override void OnSelect(BaseEventData eventData)
    {
        base.OnSelect(eventData);
        _isHovered.Value = true;
    }

    public override void OnPointerEnter(PointerEventData eventData)
    {
        base.OnPointerEnter(eventData);

        // With a gamepad, hover comes only from selection, so pointer entry is ignored; a
        // non-interactable button is not hovered by the pointer either.
        if (InputManager.InputType.CurrentValue == InputType.Gamepad) return;
        if (!IsInteractable.CurrentValue) return;
        // Calls the override below, which sets _isHovered; it does not change the EventSystem's
        // selected object.
        OnSelect(eventData);
    }

    public override void OnDeselect(BaseEventData eventData)
    {
        base.OnDeselect(eventData);
        _isHovered.Value = false;
    }

    public override void OnPointerExit(PointerEventData eventData)
    {
        base.OnPointerExit(eventData);
        // Pointer exit clears hover through the same path as losing selection.
        OnDeselect(eventData);
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        _isEnabled.Value = true;
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        // All three flags are cleared so a re-enabled button starts neither hovered nor pressed;
        // clearing IsDown also runs the release visuals.
        _isEnabled.Value = false;
        _isHovered.Value = false;
        IsDown.Value = false;
    }
}
