/*
 * Shows one stigma as a selectable list element. ShowUIAsync stores the list index, hands the
 * stigma to the data UI, puts its icon on the blink mask and hooks the selectable's submit event;
 * a submit republishes the stored index and this element through OnSubmitCommand. The show, hide
 * and select animations share one cancellation source, which is cancelled before each new
 * animation starts. SetGreatAngel and SetAngel switch the description background between two looks
 * by changing its sprite, its color and a shader keyword on a copied material.
 */
using System;
using Cysharp.Threading.Tasks;
using Data.Stigma;
using R3;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Serialization;
using UnityEngine.UI;

public class DevilStigmaElementUI : MonoBehaviour
{
    [FormerlySerializedAs("stigmaUI")]
    [SerializeField] public Scripts.UI.StigmaDataUI stigmaDataUI; // 스티그마 리스트 위, 선택된 스티그마 정보 입력 해놓는 UI.
    [SerializeField] private UISelectable selectable;

    // 설명 배경 관련 필드들
    [SerializeField] private Image blinkMaskImage;
    [SerializeField] private Image descriptionBackground;
    [SerializeField] private Sprite descriptionSprite;
    /// <summary>
    /// Captured in Awake so that SetAngel can put back the sprite that SetGreatAngel replaces.
    /// </summary>
    private Sprite _originalDescriptionBackgroundSprite;

    public ReactiveCommand<(int index, DevilStigmaElementUI item)> OnSubmitCommand { get; } = new();

    // 실제로 쓸때, 스티그마 리스트 인덱스가 들어
    private int _index;

    /// <summary>
    /// Tint that SetAngel gives the description background; SetGreatAngel uses white instead.
    /// </summary>
    private Color _color = new(0.007843138f, 0.4980392f, 0.509804f);

    private TMPro.TMP_Text DescriptionText => stigmaDataUI.stigmaDescriptionText;

    private static readonly string GradeLegendary = "_GRADELEGENDARY";
    private CancellationSource _cancellationSource;

    private void Awake()
    {
        _cancellationSource = new CancellationSource(destroyCancellationToken);
        _originalDescriptionBackgroundSprite = descriptionBackground.sprite;
    }

    public async UniTask ShowUIAsync(int index, Data.Stigma.Stigma stigma)
    {
        _index = index;
        stigmaDataUI.Stigma = stigma;
        blinkMaskImage.sprite = stigma.Icon.Value;

        selectable.Clear();
        selectable.OnSubmitEvent += OnSubmit;
        // Cancels any animation still running from an earlier show, hide or select before this one
        // reuses the same source.
        _cancellationSource.Cancel();
        await selectable.ShowAnimation(_cancellationSource);
    }

    public async UniTask HideAsync()
    {
        _cancellationSource.Cancel();
        await selectable.HideAnimation(_cancellationSource);
    }

    public async UniTask OnSelectedAsync()
    {
        _cancellationSource.Cancel();
        await selectable.SelectAnimation(_cancellationSource);
    }

    private void OnSubmit()
    {
        OnSubmitCommand.Execute((_index, this));
    }

    public void SetGreatAngel()
    {
        if (descriptionBackground != null)
        {
            descriptionBackground.sprite = descriptionSprite;
            descriptionBackground.color = Color.white;
            LocalKeyword localKeyword = new LocalKeyword(descriptionBackground.material.shader, GradeLegendary);
            // Each call makes a new material, so the keyword change stays on this background and
            // does not alter the material it was copied from.
            Material newMaterial = new Material(descriptionBackground.material);

            newMaterial.SetKeyword(localKeyword, true);
            descriptionBackground.material = newMaterial;
        }

        // SetAngel leaves this particle system as it is.
        if (stigmaDataUI.stigmaAppearParticleSystem != null)
        {
            stigmaDataUI.stigmaAppearParticleSystem.gameObject.SetActive(true);
            stigmaDataUI.stigmaAppearParticleSystem.Play();
        }
    }

    public void SetAngel()
    {
        if (descriptionBackground != null)
        {
            descriptionBackground.sprite = _originalDescriptionBackgroundSprite;
            descriptionBackground.color = _color;
            
            LocalKeyword localKeyword = new LocalKeyword(descriptionBackground.material.shader, GradeLegendary);
            Material newMaterial = new Material(descriptionBackground.material);
            
            newMaterial.SetKeyword(localKeyword, false);
            descriptionBackground.material = newMaterial;
        }
    }

    public void SetInteractable(bool value)
    {
        // Forwards only an actual change of state.
        if (selectable.interactable != value)
        {
            selectable.SetInteractable(value);   
        }
    }

    public void ResetUI()
    {
        selectable.Clear();
    }
}
