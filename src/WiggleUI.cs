/*
 * Drives a scene-scoped wiggle prompt made of a gauge slider, a content panel and direction icons
 * picked by the current input type. On awake it hides the panel, waits for the local player and
 * counts that player's temporary traits, raising the whole prompt while any exist. Outside callers
 * use Show, Hide, UpdateLastDirection and UpdateWriggleGauge, and each icon call clears every icon
 * before enabling one.
 */
using Cysharp.Threading.Tasks;
using Players;
using R3;
using UnityEngine;
using UnityEngine.UI;

[SingletonLifeTime(LifeTime.Scene)]
public class WiggleUI : MonoSingleton<WiggleUI>
{
    [SerializeField] private Slider wriggleGaugeSlider = null;
    [SerializeField] private GameObject content = null;
    [SerializeField] private Image[] gamepadWiggleImages = null;
    [SerializeField] private Image[] keyboardWiggleImages = null;
    private readonly ReactiveProperty<int> _temporaryTraitCount = new ReactiveProperty<int>(0);
    
    private const float WithTemporaryTraitYOffset = 250f;
    private const float WithoutTemporaryTraitYOffset = 100f;
    
    private RectTransform _rectTransform;
    
    protected override async void Awake()
    {
        base.Awake();
        // The serialized content reference is overwritten here by the first child, so the panel
        // must stay the first child of this object.
        content = transform.GetChild(0).gameObject;
        content.SetActive(false);
        _rectTransform = GetComponent<RectTransform>();
        
        // プレイヤーのTraitHolderを監視
        var localPlayer = await PlayerManager.WaitForLocalPlayerAsync();
        // Only the temporary trait group is counted; additions and removals there move the counter
        // by one.
        localPlayer.TraitHolder.TraitGroups[(int)Traits.TraitType.Temporary].OnTraitAdded += OnTraitAdded;
        localPlayer.TraitHolder.TraitGroups[(int)Traits.TraitType.Temporary].OnTraitRemoved += OnTraitRemoved;
        
        // The count becomes a bool, and DistinctUntilChanged passes on only the crossings between
        // zero and nonzero, so a count going 0→1→2 moves the prompt once.
        _temporaryTraitCount.Select(x => x != 0).DistinctUntilChanged().Subscribe(OnHaveTemporaryTraitChanged).AddTo(this);
        OnHaveTemporaryTraitChanged(false);
    }
    
    private void OnTraitAdded(Traits.Trait trait)
    {
        _temporaryTraitCount.Value++;
    }
    
    private void OnTraitRemoved(Traits.Trait trait)
    {
        _temporaryTraitCount.Value--;
    }
    
    private void OnHaveTemporaryTraitChanged(bool hasTemporaryTrait)
    {
        // The prompt sits at y 250 while a temporary trait is held and at y 100 otherwise, always
        // centred at x 0.
        _rectTransform.anchoredPosition = hasTemporaryTrait ? new Vector3(0, WithTemporaryTraitYOffset, 0) : new Vector3(0, WithoutTemporaryTraitYOffset, 0);
    }

    public void Show()
    {
        content.SetActive(true);
        DisableAllWiggleImages();
        if (InputManager.InputType.CurrentValue is InputType.KeyboardAndMouse)
        {
            // Index 0 is the starting icon shown before any direction is reported.
            keyboardWiggleImages[0].enabled = true;
        }
        else
        {
            gamepadWiggleImages[0].enabled = true;
        }
    }

    public void Hide()
    {
        content.SetActive(false);
    }

    public void UpdateWriggleGauge(float ratio)
    {
        // The ratio is passed straight through, and the slider clamps it to its own range.
        wriggleGaugeSlider.value = ratio;
    }

    private void DisableAllWiggleImages()
    {
        foreach (var gamepadWiggleImage in gamepadWiggleImages)
        {
            gamepadWiggleImage.enabled = false;
        }

        foreach (var keyboardWiggleImage in keyboardWiggleImages)
        {
            keyboardWiggleImage.enabled = false;
        }
    }

    public void UpdateLastDirection(bool isLeft)
    {
        DisableAllWiggleImages();
        if (InputManager.InputType.CurrentValue is InputType.KeyboardAndMouse)
        {
            // Index 1 marks left and index 2 marks right, so each icon array needs at least three
            // images.
            keyboardWiggleImages[isLeft ? 1 : 2].enabled = true;
        }
        else
        {
            gamepadWiggleImages[isLeft ? 1 : 2].enabled = true;
        }
    }
}
