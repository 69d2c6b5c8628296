using Data.Traits;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One trait tag shown by TraitTagContainer: its icon and localized name. An erased element is
/// hidden and empty until SetText fills it again; a pulsing element beats in scale.
/// </summary>
public class TagElement : MonoBehaviour
{
    [SerializeField] private TMP_Text nameText;
    [SerializeField] private Image icon;
    [SerializeField] private float pulseScale = 1.15f;
    [SerializeField] private float pulseDuration = 0.4f;

    private TraitTag _tag = TraitTag.None;
    private Tween _pulseTween;

    public bool IsEmpty() => _tag == TraitTag.None;

    public bool TryGetCurrentTag(out TraitTag tag)
    {
        tag = _tag;
        return !IsEmpty();
    }

    public void SetText(TraitTagData data, TraitTag tag)
    {
        _tag = tag;
        nameText.text = LanguageManager.Text(data.NameId);
        if (icon)
        {
            icon.sprite = data.Icon;
            icon.enabled = icon.sprite != null;
        }
        gameObject.SetActive(true);
    }

    public void SetPulse(bool isPulse)
    {
        _pulseTween?.Kill();
        _pulseTween = null;
        transform.localScale = Vector3.one;
        if (isPulse && !IsEmpty())
        {
            _pulseTween = transform.DOScale(pulseScale, pulseDuration).SetLoops(-1, LoopType.Yoyo).SetUpdate(true);
        }
    }

    public void Erase()
    {
        SetPulse(false);
        _tag = TraitTag.None;
        nameText.text = string.Empty;
        gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        _pulseTween?.Kill();
    }
}
