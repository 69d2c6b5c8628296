/*
 * Shows one stat of the local player in a text field and animates each change. InitializeAsync
 * waits for the player, stores the stat and subscribes to stat and weapon changes. Each change
 * counts the shown number toward the new value, pulses the text scale and flashes an increase or
 * decrease color. RefreshText writes the text and a base color that marks a stat differing from
 * its base value. Until InitializeAsync has stored the stat, the update methods return early, so
 * events that arrive before that do nothing.
 */
using System.Globalization;
using _02.Scripts.Data.Weapons;
using _02.Scripts.UI;
using _02.Scripts.Upgradable;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Data.Weapons;
using Items;
using TMPro;
using UnityEngine;

public class LocalPlayerStat : MonoBehaviour
{
    [SerializeField] 
    private TMP_Text valueText;
    [SerializeField] 
    private StatType statType;
    [SerializeField] 
    private DisplayType displayType;
    [SerializeField] 
    private bool isDisplayWeaponStat;
    [SerializeField] 
    private bool isDisplayModifiedStat;
    [SerializeField] 
    private bool isAttackSpeed;

    [SerializeField] 
    private AnimConfig _anim = new();

    private Player _player;
    private UpgradableStat _stat;
    private NetworkWeapon _currentWeapon;
    
    /// <summary>
    /// The number currently on screen; the count tween moves it toward the stat value, so during an
    /// animation it differs from the stat.
    /// </summary>
    private float _displayedValue;
    /// <summary>
    /// The first update snaps the displayed value to the stat with no animation.
    /// </summary>
    private bool _initialized;

    private DG.Tweening.Tweener _countTween;
    private DG.Tweening.Sequence _scaleSequence;
    private DG.Tweening.Tween _colorTween;
    private Color _defaultTextColor;
    /// <summary>
    /// The color the text settles to after a highlight, recomputed on every RefreshText.
    /// </summary>
    private Color _currentBaseTextColor;
    /// <summary>
    /// While a highlight is playing, RefreshText leaves the text color alone so the flash is not
    /// overwritten.
    /// </summary>
    private bool _isColorHighlightPlaying;

    private void Awake()
    {
        _defaultTextColor = valueText.color;
        _currentBaseTextColor = _defaultTextColor;
    }

    private void Start()
    {
        InitializeAsync().Forget();
    }
    
    private async UniTaskVoid InitializeAsync()
    {
        var player = await PlayerManager.WaitForLocalPlayerAsync();

        _player = player;
        // After waiting, Unity's overloaded null check is true if the component was destroyed in
        // the meantime, and the method stops before subscribing.
        await UniTask.NextFrame();
        if (this == null)
        {
            return;
        }

        _stat = _player.Stat.GetStat(statType);
        _stat.OnValueChanged += UpdateStatText;
        
        _player.WeaponHandler.OnWeaponChanged += HandleWeaponChanged;
        if (_player.WeaponHandler.CurrentWeapon)
        {
            // A weapon already held is applied at once; because the stat is set by now, this
            // already runs the first, non-animated UpdateStatText.
            HandleWeaponChanged(_player.WeaponHandler.CurrentWeapon);
        }
        
        // If the weapon branch ran, this second call finds the displayed value equal to the target
        // and only refreshes the text.
        UpdateStatText(_stat.Value, _stat.Value);
    }

    private void HandleWeaponChanged(NetworkWeapon weapon)
    {
        _currentWeapon = weapon;
        if (_stat is null)
        {
            return;
        }

        UpdateStatText(_stat.Value, _stat.Value);
    }

    private void UpdateStatText(float oldValue, float newValue) // from OnValueChanged
    {
        if (_stat is null)
        {
            return;
        }

        // The target is always the stat's current value; the event arguments are used only to
        // choose the flash color.
        float target = _stat.Value;

        if (!_initialized)
        {
            _initialized = true;
            _displayedValue = target;
            RefreshText();
            return;
        }

        // A call with an unchanged value, such as a weapon change, still refreshes the text
        // because the weapon suffix and base color can change.
        if (Mathf.Approximately(_displayedValue, target))
        {
            RefreshText();
            return;
        }

        TryPlayValueChangeColor(oldValue, newValue);
        
        // Killing the running tweens and resetting the scale lets a new change start cleanly; the
        // count restarts from whatever value was shown mid-animation.
        _countTween?.Kill();
        _scaleSequence?.Kill();
        valueText.transform.DOKill();
        valueText.transform.localScale = Vector3.one;

        _countTween = DOTween.To(
                () => _displayedValue,
                x =>
                {
                    _displayedValue = x;
                    RefreshText();
                },
                target,
                _anim.CountDuration)
            .SetEase(_anim.CountEase);

        // With the defaults the text grows to 2.2 in 0.35 s, then swings between 2.2 and 1.8 over
        // 5 × 2 = 10 yoyo steps of 0.1 s, ending back at 2.2, and shrinks to 1 in 0.25 s, 1.6 s in
        // total.
        _scaleSequence = DOTween.Sequence()
            .Append(valueText.transform
                .DOScale(_anim.ScalePeak, _anim.ScaleUpDuration)
                .SetEase(_anim.ScaleUpEase))
            .Append(valueText.transform
                .DOScale(_anim.ScaleHold, _anim.ScaleHoldCycleDuration)
                .SetEase(_anim.ScaleHoldEase)
                .SetLoops(_anim.ScaleHoldLoops * 2, LoopType.Yoyo))
            .Append(valueText.transform
                .DOScale(1f, _anim.ScaleDownDuration)
                .SetEase(_anim.ScaleDownEase));
    }

    private void RefreshText()
    {
        if (_stat is null)
        {
            return;
        }

        float finalValue = _stat.Value;

        // The number is the animated value, while the weapon suffix and color use the final stat
        // value.
        valueText.text = GetDisplayValueText() + GetModifiedWeaponText(finalValue);
        _currentBaseTextColor = ResolveBaseTextColor(finalValue);
        if (!_isColorHighlightPlaying)
        {
            valueText.color = _currentBaseTextColor;
        }
    }

    private string GetDisplayValueText() => displayType switch
    {
        DisplayType.Integer => Mathf.RoundToInt(_displayedValue).ToString(),
        DisplayType.Decimal => _displayedValue.ToString("F1", CultureInfo.InvariantCulture),
        DisplayType.Percent => $"{_displayedValue:F0}%",
        _ => _displayedValue.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Builds the suffix showing how far the player's weapon damage lies from the stat; differences
    /// under one in size are hidden. For example, weapon damage 25 and stat 20 give diff 5 and "
    /// (+5)", wrapped in the weapon rank's color template when the display is Integer and the
    /// weapon has a rank.
    /// </summary>
    private string GetModifiedWeaponText(float statValue)
    {
        if (!isDisplayWeaponStat || _player.WeaponHandler == null || !_player.WeaponHandler.IsWeapon)
        {
            return string.Empty;
        }

        // Calculate diff
        float diff = _player.GetWeaponDamage() - statValue;
        if (diff < 1f && diff > -1f)
        {
            return string.Empty;
        }

        string sign = diff > 0 ? "+" : "-";
        var rankController = _currentWeapon?.RankController;
        
        if (displayType == DisplayType.Integer && rankController != null)
        {
            var colorCode = LanguageManager.Text(rankController.RankData.Rank.CurrentValue.ToColorStringId());
            return $" ({colorCode.Format($"{sign}{Mathf.Abs(Mathf.RoundToInt(diff))}")})";
        }
        
        // The non-integer path prints the absolute difference unrounded.
        return $" ({sign}{Mathf.Abs(diff)})"; 
    }

    /// <summary>
    /// For attack speed with a ranked weapon, the weapon's attack speed modifier is applied to the
    /// stat's base: base 1.0 with Multiply 1.5 gives 1.5, Add 0.5 gives 1.5, and Fix 2 gives 2.
    /// Otherwise the stat's own base value is used.
    /// </summary>
    private float GetBaseValue(float statValue)
    {
        if (_stat is null)
        {
            return statValue;
        }

        float baseValue = _stat.BaseValue;
        
        var rankController = _currentWeapon?.RankController;
        if (!isAttackSpeed || rankController == null)
        {
            return baseValue;
        }

        var weaponStat = rankController.RankData.AttackSpeed;
        if (weaponStat.Type == ValueModifyType.Multiply)
        {
            return baseValue * weaponStat.Value;
        }
        else if (weaponStat.Type == ValueModifyType.Add)
        {
            return baseValue + weaponStat.Value;
        }
        else if (weaponStat.Type == ValueModifyType.Fix)
        {
            return weaponStat.Value;
        }
        
        return baseValue;
    }

    /// <summary>
    /// Picks the increase color when the stat is above its base, the decrease color when below, and
    /// the default color when isDisplayModifiedStat is off or the two are about equal.
    /// </summary>
    private Color ResolveBaseTextColor(float statValue)
    {
        float baseValue = GetBaseValue(statValue);

        if (!isDisplayModifiedStat || Mathf.Approximately(baseValue, statValue))
        {
            return _defaultTextColor;
        }

        float diff = statValue - baseValue;
        if (Mathf.Approximately(diff, 0f))
        {
            return _defaultTextColor;
        }
        return diff > 0f ? _anim.IncreaseColor : _anim.DecreaseColor;
    }

    /// <summary>
    /// Flashes the increase or decrease color, holds it for ColorDuration (0.5 s by default), then
    /// fades to the base color over ColorReturnDuration (0.2 s).
    /// </summary>
    private void TryPlayValueChangeColor(float oldValue, float newValue)
    {
        if (Mathf.Approximately(oldValue, newValue))
        {
            return;
        }

        _colorTween?.Kill();
        _isColorHighlightPlaying = true;
        valueText.color = newValue > oldValue ? _anim.IncreaseColor : _anim.DecreaseColor;
        _colorTween = DOTween.Sequence()
            .AppendInterval(_anim.ColorDuration)
            .Append(valueText.DOColor(_currentBaseTextColor, _anim.ColorReturnDuration)
                .SetEase(_anim.ColorEase))
            .OnComplete(() =>
            {
                _isColorHighlightPlaying = false;
                valueText.color = _currentBaseTextColor;
            });
    }

    /// <summary>
    /// Kills every tween on the text and removes both event handlers; the checks cover destruction
    /// before InitializeAsync finished.
    /// </summary>
    private void OnDestroy()
    {
        _countTween?.Kill();
        _scaleSequence?.Kill();
        _colorTween?.Kill();
        
        if (valueText != null)
        {
            valueText.transform.DOKill();
        }
        
        if (_stat != null)
        {
            _stat.OnValueChanged -= UpdateStatText;
        }
        
        if (_player && _player.WeaponHandler)
        {
            _player.WeaponHandler.OnWeaponChanged -= HandleWeaponChanged;
        }
    }

    /// <summary>
    /// Inspector-tunable timings, easing, scales and highlight colors for the count, scale and
    /// color animations.
    /// </summary>
    [System.Serializable]
    class AnimConfig
    {
        [Header("Count Tween")]
        public float CountDuration = 0.9f;
        public Ease CountEase = Ease.OutCubic;

        [Header("Scale – Up")]
        public float ScalePeak = 2.2f;
        public float ScaleUpDuration = 0.35f;
        public Ease ScaleUpEase = Ease.OutBack;

        [Header("Scale – Hold")]
        public float ScaleHold = 1.8f;
        public float ScaleHoldCycleDuration = 0.1f;
        public int ScaleHoldLoops = 5; 
        public Ease ScaleHoldEase = Ease.InOutSine;

        [Header("Scale – Down")]
        public float ScaleDownDuration = 0.25f;
        public Ease ScaleDownEase = Ease.InCubic;

        [Header("Color Highlight")]
        public float ColorDuration = 0.5f;
        public float ColorReturnDuration = 0.2f;
        public Ease ColorEase = Ease.OutQuad;
        public Color IncreaseColor = new Color(0.3f, 1f, 0.3f);
        public Color DecreaseColor = new Color(1f, 0.35f, 0.35f);
    }

    enum DisplayType
    {
        Integer,
        Decimal,
        Percent
    }
}
