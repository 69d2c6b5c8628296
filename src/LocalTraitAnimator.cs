/*
 * Drives a trait slot's Animator. The bool properties mirror animator parameters, and each
 * Play*Async method sets a trigger, then awaits the end of the matching tagged state on layer 4
 * through stateEventProxy. PlayShuffleAsync rolls evolutionIcons through the choices while raising
 * the ShuffleSpeed parameter along a curve, keeps the name text on whichever icon sits nearest the
 * name vertically, then commits the last choice as the slot icon. _evolutionIconDataPairs runs
 * parallel to evolutionIcons and is sized in Awake, so Awake must run before a shuffle. Color
 * callbacks for the evolution-ready state are relayed from AnimationTrigger events.
 */
using System;
using System.Threading;
using _02.Scripts.UI;
using Cysharp.Threading.Tasks;
using Data.Traits;
using UnityEngine;
using UnityEngine.UI;

public class LocalTraitAnimator : MonoBehaviour
{
    /// <summary>
    /// Added on top of ShuffleDefaultSpeed, so the shuffle speed parameter ranges from 0.6 to 8.6.
    /// </summary>
    private const float ShuffleAdditiveSpeed = 8f;
    private const float ShuffleDefaultSpeed = 0.6f;
    private const int DetailLayer = 1;
    private const int EvolutionLoopLayer = 3;
    private const int DuplicateLoopLayer = 4;

    [SerializeField]
    private Animator animator;
    [SerializeField]
    private StateEventProxy stateEventProxy;
    [SerializeField]
    private Prototype.AnimationTrigger animationTrigger;

    [Header("Evolution")]
    [SerializeField]
    private LocalTraitUI localTraitUI;
    private static readonly int DetailClosedState = Animator.StringToHash("Closed");
    private static readonly int DetailOpenState = Animator.StringToHash("Open");
    /// <summary>
    /// Indices into animationTrigger.onTriggers. Index 0 is the one awaited by the level-up and
    /// dark-complete sequences.
    /// </summary>
    private const int TriggerToWhite1 = 2;
    private const int TriggerToNextColor = 3;
    private const int TriggerToWhite2 = 4;
    private const int TriggerToBaseColor = 5;

    /// <summary>
    /// Slot 0 and the last slot are edge slots. The slots between them hold the choices during a
    /// shuffle, and at least three slots are needed.
    /// </summary>
    [SerializeField]
    private Image[] evolutionIcons = Array.Empty<Image>();
    [SerializeField]
    private float shuffleDecelerationDuration = 8f;
    [SerializeField]
    private AnimationCurve shuffleDecelerationCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    /// <summary>
    /// Cached so the value can be written back after Rebind resets the animator's parameters.
    /// </summary>
    private float _animatorPlaybackSpeed = 1f;
    private (Image image, Trait data)[] _evolutionIconDataPairs = Array.Empty<(Image, Trait)>();

    private Action _toWhite;
    private Action _toNextColor;
    private Action _toBaseColor;

    private void Awake()
    {
        _evolutionIconDataPairs = new (Image, Trait)[evolutionIcons.Length];
        // Keeps the animator's state when the object is disabled, and stops default values being
        // written on disable.
        animator.keepAnimatorStateOnDisable = true;
        animator.writeDefaultValuesOnDisable = false;
        ApplyAnimatorPlaybackSpeed();
    }

    private float AnimatorPlaybackSpeed
    {
        get => _animatorPlaybackSpeed;
        set
        {
            _animatorPlaybackSpeed = value;
            ApplyAnimatorPlaybackSpeed();
        }
    }

    private void ApplyAnimatorPlaybackSpeed()
    {
        if (animator != null)
            animator.SetFloat(Hash.ShuffleSpeed, _animatorPlaybackSpeed);
    }

    public void Rebind()
    {
        animator.Rebind();
        ApplyAnimatorPlaybackSpeed();
    }

    public void ForceUpdate()
    {
        // Evaluates the animator at once, without advancing time, so parameter changes show in the
        // same frame.
        animator.Update(0);
    }

    public bool IsDisabled
    {
        get => animator.GetBool(Hash.IsDisabled);
        set => animator.SetBool(Hash.IsDisabled, value);
    }

    public bool IsEmpty
    {
        get => animator.GetBool(Hash.IsEmpty);
        set => animator.SetBool(Hash.IsEmpty, value);
    }

    public bool IsEvolutionReady
    {
        get => animator.GetBool(Hash.IsEvolutionReady);
        set
        {
            animator.SetBool(Hash.IsEvolutionReady, value);
            // Restarts the loop layer's current state at a phase taken from Time.time, so every
            // slot that calls this plays the loop in step.
            if (value)
                SyncLoopLayer(EvolutionLoopLayer);
        }
    }


    public bool IsDuplicate
    {
        get => animator.GetBool(Hash.IsDuplicate);
        set
        {
            animator.SetBool(Hash.IsDuplicate, value);
            if (value)
                SyncLoopLayer(DuplicateLoopLayer);
        }
    }

    public bool IsDetailOpen
    {
        get => animator.GetBool(Hash.IsDetailOpen);
        set => animator.SetBool(Hash.IsDetailOpen, value);
    }

    public bool IsInstantTrait
    {
        get => animator.GetBool(Hash.IsInstantTrait);
        set => animator.SetBool(Hash.IsInstantTrait, value);
    }

    public void SetEvolutionReadyColorCallbacks(Action toWhite, Action toNextColor, Action toBaseColor)
    {
        // Clearing first prevents the same listeners being added twice. _toWhite serves as the
        // marker that listeners are registered.
        ClearEvolutionReadyColorCallbacks();
        _toWhite = toWhite;
        _toNextColor = toNextColor;
        _toBaseColor = toBaseColor;
        // toWhite runs on two triggers, one before and one after the switch to the next color.
        animationTrigger.onTriggers[TriggerToWhite1].events.AddListener(OnToWhite);
        animationTrigger.onTriggers[TriggerToNextColor].events.AddListener(OnToNextColor);
        animationTrigger.onTriggers[TriggerToWhite2].events.AddListener(OnToWhite);
        animationTrigger.onTriggers[TriggerToBaseColor].events.AddListener(OnToBaseColor);
    }

    public void ClearEvolutionReadyColorCallbacks()
    {
        if (_toWhite == null)
            return;
        animationTrigger.onTriggers[TriggerToWhite1].events.RemoveListener(OnToWhite);
        animationTrigger.onTriggers[TriggerToNextColor].events.RemoveListener(OnToNextColor);
        animationTrigger.onTriggers[TriggerToWhite2].events.RemoveListener(OnToWhite);
        animationTrigger.onTriggers[TriggerToBaseColor].events.RemoveListener(OnToBaseColor);
        _toWhite = null;
        _toNextColor = null;
        _toBaseColor = null;
    }

    /// <summary>
    /// Fixed method delegates that RemoveListener can match. The actions they relay can be swapped
    /// without touching the listeners.
    /// </summary>
    private void OnToWhite() => _toWhite?.Invoke();
    private void OnToNextColor() => _toNextColor?.Invoke();
    private void OnToBaseColor() => _toBaseColor?.Invoke();

    private void SyncLoopLayer(int layerIndex)
    {
        AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(layerIndex);
        if (info.length <= 0f) 
            return;
        // Phase within the loop. Example: length 2 s and Time.time 5.5 give 5.5 % 2 = 1.5, and 1.5
        // / 2 = 0.75. Zero-length states are skipped above, which also avoids dividing by zero.
        float normalizedTime = Time.time % info.length / info.length;
        animator.Play(info.fullPathHash, layerIndex, normalizedTime);
    }

    public async UniTask PlayLevelUpAsync(Action onLevelTextChange = null, CancellationToken ct = default)
    {
        animator.SetTrigger(Hash.LevelUp);

        // Only when a callback is given does the method wait for trigger 0, so the text swap can
        // land mid-animation.
        if (onLevelTextChange != null)
        {
            await animationTrigger.WaitTriggerAsync(0, ct);
            onLevelTextChange();
        }

        // Completes when the state tagged LevelUp ends on layer 4.
        await stateEventProxy.WaitForStateEndByTagAsync(Hash.LevelUpTag, 4, ct);
    }

    public async UniTask PlayDarkCompleteAsync(Action onIconChange = null, CancellationToken ct = default)
    {
        animator.SetTrigger(Hash.DarkComplete);

        if (onIconChange != null)
        {
            await animationTrigger.WaitTriggerAsync(0, ct);
            onIconChange();
        }

        await stateEventProxy.WaitForStateEndByTagAsync(Hash.DarkCompleteTag, 4, ct);
    }

    public async UniTask PlayActivatedAsync(CancellationToken ct = default)
    {
        animator.SetTrigger(Hash.Activated);
        await stateEventProxy.WaitForStateEndByTagAsync(Hash.ActivatedTag, 4, ct);
    }

    public async UniTask PlayEvolutionAsync(CancellationToken ct = default)
    {
        animator.SetTrigger(Hash.Evolution);
        await stateEventProxy.WaitForStateEndByTagAsync(Hash.EvolutionTag, 4, ct);
    }

    public async UniTask PlayShuffleAsync(Trait[] choices, CancellationToken ct = default)
    {
        // With fewer than three icons there is no middle slot, and with no choices there is
        // nothing to show, so the method returns with no visual change.
        if (evolutionIcons.Length < 3 || choices.Length == 0) 
            return;

        // Records whether the description and tags were visible, so RestoreDetails can put them
        // back as they were.
        bool wasDescriptionActive = localTraitUI.descriptionText != null && localTraitUI.descriptionText.gameObject.activeSelf;
        bool wasTagActive = localTraitUI.traitTagContainer != null && localTraitUI.traitTagContainer.gameObject.activeSelf;

        if (localTraitUI.descriptionText != null)
            localTraitUI.descriptionText.gameObject.SetActive(false);

        if (localTraitUI.traitTagContainer != null)
            localTraitUI.traitTagContainer.gameObject.SetActive(false);

        if (localTraitUI.nameText != null)
            localTraitUI.nameText.gameObject.SetActive(true);

        SetupEvolutionIcons(choices);
        // Slot 1 holds the first choice, so its name shows before the roll starts.
        if (localTraitUI.nameText != null && _evolutionIconDataPairs[1].data != null)
            localTraitUI.nameText.SetKey(_evolutionIconDataPairs[1].data.NameId);

        // The description and tags come back as they were before the shuffle.
        void RestoreDetails()
        {
            if (localTraitUI.descriptionText != null)
                localTraitUI.descriptionText.gameObject.SetActive(wasDescriptionActive);

            if (localTraitUI.traitTagContainer != null)
                localTraitUI.traitTagContainer.gameObject.SetActive(wasTagActive);
        }

        bool iconsCleared = false;
        try
        {
            AnimatorPlaybackSpeed = ShuffleDefaultSpeed;
            animator.SetBool(Hash.Shuffle, true);

            float elapsed = 0f;
            // Waits for the layer 4 transition into the shuffle to finish, so the normalizedTime
            // read in the loop belongs to the shuffle state.
            await UniTask.WaitUntil(
                () => animator == null || !animator.IsInTransition(4),
                PlayerLoopTiming.Update,
                ct);

            while (elapsed < shuffleDecelerationDuration)
            {
                // this == null uses Unity's destroyed-object check. Returning here leads to
                // finally, which hides the icons.
                if (this == null || animator == null)
                    return;

                elapsed += Time.deltaTime;
                AnimatorPlaybackSpeed = EvaluateShufflePlaybackSpeed(elapsed);

                float normalized = animator.GetCurrentAnimatorStateInfo(4).normalizedTime;
                // Only after the first full cycle, and only while the cycle is in its middle
                // third, do the edge slots take the last choice. Example: normalizedTime 1.5 has
                // floor 1 and fraction 0.5, so the swap happens; 0.5 has floor 0, so it does not.
                if (Mathf.FloorToInt(normalized) > 0 && normalized % 1f > 0.34f && normalized % 1f < 0.65f)
                {
                    evolutionIcons[0].sprite = choices[^1].Icon.Value;
                    _evolutionIconDataPairs[0] = (evolutionIcons[0], choices[^1]);

                    evolutionIcons[^1].sprite = choices[^1].Icon.Value;
                    _evolutionIconDataPairs[^1] = (evolutionIcons[^1], choices[^1]);
                }

                UpdateNameTextByNearestCenterIcon();
                await UniTask.Yield(PlayerLoopTiming.Update, ct);
            }

            if (this == null || animator == null)
                return;

            // Dropping the Shuffle bool lets the animator move toward the state tagged ShuffleEnd.
            AnimatorPlaybackSpeed = ShuffleDefaultSpeed;
            animator.SetBool(Hash.Shuffle, false);

            CancellationTokenSource cancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(ct);
            
            // The unbounded loop keeps updating the name until the state tagged ShuffleEnd exits.
            // Because the source is linked to ct, cancelling the caller also stops both tasks.
            await UniTask.WhenAny(
                WaitShuffleEnd(cancellationTokenSource.Token),
                UniTask.Create(async () =>
                {
                    while (true)
                    {
                        UpdateNameTextByNearestCenterIcon();
                        await UniTask.Yield(PlayerLoopTiming.Update, cancellationTokenSource.Token);
                    }
                }));

            // Stops the name-updating loop, which would otherwise keep running after WhenAny
            // returns.
            cancellationTokenSource.Cancel();

            await UniTask.WaitUntil(
                () => animator == null || !animator.IsInTransition(4),
                PlayerLoopTiming.Update,
                ct);

            if (this == null)
                return;

            // Slot 0 stays active. Every other slot is hidden and every pairing dropped, so
            // UpdateNameTextByNearestCenterIcon finds nothing stale.
            for (int i = 1; i < evolutionIcons.Length; i++)
            {
                if (evolutionIcons[i] != null)
                    evolutionIcons[i].gameObject.SetActive(false);
            }

            for (int i = 0; i < _evolutionIconDataPairs.Length; i++)
                _evolutionIconDataPairs[i] = (null, null);

            iconsCleared = true;

            // The last choice, the one the edge slots showed during the roll, becomes the slot's
            // own icon.
            if (localTraitUI.iconImage != null && choices.Length > 0)
            {
                localTraitUI.iconImage.sprite = choices[^1].Icon.Value;
                localTraitUI.iconImage.gameObject.SetActive(true);
            }

            RestoreDetails();
        }
        catch (OperationCanceledException)
        {
            if (this != null && animator != null)
            {
                AnimatorPlaybackSpeed = 1;
                animator.SetBool(Hash.Shuffle, false);
            }

            if (this != null && localTraitUI != null)
                RestoreDetails();
        }
        finally
        {
            // Covers every exit that did not reach the normal end, including cancellation and the
            // early returns.
            if (this != null && !iconsCleared)
            {
                for (int i = 1; i < evolutionIcons.Length; i++)
                {
                    if (evolutionIcons[i] != null)
                        evolutionIcons[i].gameObject.SetActive(false);
                }

                for (int i = 0; i < _evolutionIconDataPairs.Length; i++)
                    _evolutionIconDataPairs[i] = (null, null);
            }
        }
    }

    private async UniTask WaitShuffleEnd(CancellationToken ct = default)
    {
        Debug.Log("Waiting for Shuffle to end...");
        // Completes when the state tagged ShuffleEnd exits on layer 4.
        await stateEventProxy.WaitForStateExitByTagAsync(Hash.ShuffleEndTag, 4, ct: ct);
        Debug.Log("Shuffle ended.");
    }

    private void UpdateNameTextByNearestCenterIcon()
    {
        if (localTraitUI.nameText == null)
            return;

        // The target is the world Y of the name text's parent RectTransform, falling back to this
        // transform.
        var nameRect = localTraitUI.nameText.transform.parent as RectTransform ?? transform as RectTransform;
        float targetCenterY = nameRect != null ? nameRect.position.y : transform.position.y;
        float minDistance = float.MaxValue;
        Trait closestData = null;

        // Only active slots that have both an image and a trait count. On equal distance the
        // earlier slot wins. Example: target Y 100 with icons at 80 and 130 gives distances 20 and
        // 30, so the first icon is chosen.
        foreach (var (image, data) in _evolutionIconDataPairs)
        {
            if (image == null || data == null || !image.gameObject.activeSelf)
                continue;

            float centerY = image.transform.position.y;
            float distance = Mathf.Abs(centerY - targetCenterY);
            if (distance < minDistance)
            {
                minDistance = distance;
                closestData = data;
            }
        }

        // Leaves the texts unchanged when no slot qualifies.
        if (closestData != null)
        {
            localTraitUI.nameText.SetKey(closestData.NameId);
            if (localTraitUI.descriptionText != null)
                localTraitUI.descriptionText.text = LanguageManager.Text(closestData.DescriptionId);
        }
    }

    private float EvaluateShufflePlaybackSpeed(float elapsed)
    {
        // Progress from 0 to 1 over the duration, with a floor of 0.01 s that avoids dividing by
        // zero. Example: duration 8 and elapsed 4 give 0.5; the default EaseInOut curve returns
        // 0.5 there, so the speed is 0.5 * 8 + 0.6 = 4.6.
        float normalized = Mathf.Clamp01(elapsed / Mathf.Max(0.01f, shuffleDecelerationDuration));
        float curveProgress = Mathf.Clamp01(shuffleDecelerationCurve != null
            ? shuffleDecelerationCurve.Evaluate(normalized)
            : normalized);
        return curveProgress * ShuffleAdditiveSpeed + ShuffleDefaultSpeed;
    }

    private void SetupEvolutionIcons(Trait[] choices)
    {
        // The last slot copies slot 0's sprite before the roll. Neither edge slot gets a pairing
        // here.
        evolutionIcons[^1].sprite = evolutionIcons[0].sprite;

        for (int i = 1; i < evolutionIcons.Length - 1; i++)
        {
            // The middle slots take the choices in order and fall back to the first choice when
            // the choices run out. Example: with 5 icons and 2 choices, slots 1, 2 and 3 get
            // choices 0, 1 and 0.
            var choice = i <= choices.Length ? choices[i - 1] : choices[0];
            var icon = evolutionIcons[i];
            _evolutionIconDataPairs[i] = (icon, choice);
            icon.sprite = choice.Icon.Value;
        }
    }

    private void ClearEvolutionIcons()
    {
        for (int i = 1; i < evolutionIcons.Length; i++)
        {
            evolutionIcons[i].gameObject.SetActive(false);
            _evolutionIconDataPairs[i] = default;
        }
    }

    /// <summary>
    /// Animator parameter and state-tag hashes. The same string always hashes to the same int, so
    /// each tag equals the parameter of the same name, for example EvolutionTag and Evolution.
    /// </summary>
    private static class Hash
    {
        public static readonly int Evolution = Animator.StringToHash("Evolution");
        public static readonly int Shuffle = Animator.StringToHash("Shuffle");
        public static readonly int LevelUp = Animator.StringToHash("LevelUp");
        public static readonly int DarkComplete = Animator.StringToHash("DarkComplete");
        public static readonly int Activated = Animator.StringToHash("Activated");

        public static readonly int IsDisabled = Animator.StringToHash("IsDisabled");
        public static readonly int IsEmpty = Animator.StringToHash("IsEmpty");
        public static readonly int IsEvolutionReady = Animator.StringToHash("IsEvolutionReady");
        public static readonly int IsDuplicate = Animator.StringToHash("IsDuplicate");
        public static readonly int IsDetailOpen = Animator.StringToHash("IsDetailOpen");
        public static readonly int IsInstantTrait = Animator.StringToHash("IsInstantTrait");

        public static readonly int EvolutionTag = Animator.StringToHash("Evolution");
        public static readonly int ShuffleTag = Animator.StringToHash("Shuffle");
        public static readonly int ShuffleEndTag = Animator.StringToHash("ShuffleEnd");
        public static readonly int ShuffleSpeed = Animator.StringToHash("ShuffleSpeed");
        public static readonly int LevelUpTag = Animator.StringToHash("LevelUp");
        public static readonly int DarkCompleteTag = Animator.StringToHash("DarkComplete");
        public static readonly int ActivatedTag = Animator.StringToHash("Activated");
    }
}
