/*
 * Draws a boss health bar with a fill width proportional to health, a numeric readout, a countdown
 * to the boss's awaken time, and pooled damage chunks that fly off when health drops. Initialize
 * clears pooled effects left from an earlier use, styles the phase tile material, subscribes to
 * monster state changes and starts a 0.1 s polling loop for the timer. Update watches the awaken
 * timer and turns the bar red once it has run out. A hit outside groggy spawns a short-lived
 * chunk, while hits during groggy grow one shared chunk that shatters into fragments when groggy
 * ends. RemoveHpBar releases every effect, notifies the BossHpSlider singleton and returns this
 * element to the pool.
 */
using DG.Tweening;
using Cysharp.Threading.Tasks;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using LitMotion;
using LitMotion.Extensions;
using Ease = DG.Tweening.Ease;

public class BossHpSliderElement : HpSlider
{
    [FormerlySerializedAs("_phaseTileImage")] [SerializeField] private Image phaseTileImage;
    [FormerlySerializedAs("_healthText")] [SerializeField] protected TMP_Text healthText;
    [SerializeField] private TMP_Text timerText;

    [SerializeField] private ParticleSystem hitEffect;
    [SerializeField] private ParticleSystem groggyHitEffect;
    [SerializeField] private Image normalDamageEffectImage;
    [SerializeField] private Image groggyDamageEffectImage;

    [SerializeField] private DOTweenAnimation hitAnimation;
    [SerializeField] private DOTweenAnimation  groggyHitAnimation;

    /// <summary>
    /// Taken from the entity in Initialize; Update and the timer loop do nothing while it is null.
    /// </summary>
    private BossBase _bossBase;

    private Material _phaseTileMaterial;
    private static readonly int SegmentThickness = Shader.PropertyToID("_SegmentThickness");

    /// <summary>
    /// Last clamped health that was drawn; HealthChangeEffect measures each damage chunk as the gap
    /// between this value and the new health.
    /// </summary>
    private float _previousHealth;
    /// <summary>
    /// The single chunk that grows across all groggy hits, or null when none is pending; it is
    /// either handed to GroggyBreakEffectAsync or released directly.
    /// </summary>
    private Image _accumulatedGroggyDamageEffect;
    /// <summary>
    /// Groggy flag from the previous state change, kept so that only the groggy-to-normal
    /// transition triggers the shatter.
    /// </summary>
    private bool _wasGroggy;
    /// <summary>
    /// Non-groggy chunks still animating, tracked so Initialize and RemoveHpBar can return them to
    /// the pool early.
    /// </summary>
    private readonly List<Image> _activeEffects = new();

    /// <summary>
    /// Seconds left below which the timer turns red and shakes; UpdateTimerDisplay also divides by
    /// it to get minutes.
    /// </summary>
    private const float WarningTime = 60f;

    private Tween _shakeTimerTween;
    private Vector2 _timerOriginalPosition;
    private Color _healthBarOriginalColor;
    private bool _isAwakened;
    /// <summary>
    /// Latches once the awaken timer has been seen running, so awakening is only detected after a
    /// real countdown and not from a timer that never started.
    /// </summary>
    private bool _timerWasActive;

    /// <summary>
    /// This element is pooled, so effects and flags from its previous boss are cleared before
    /// base.Initialize rebinds it to the new entity.
    /// </summary>
    public override void Initialize(LivingEntity entity, bool withRemove = true)
    {
        _bossBase = entity.GetComponent<BossBase>();
        _isAwakened = false;
        _timerWasActive = false;
        _wasGroggy = false;

        if (_accumulatedGroggyDamageEffect != null)
        {
            PoolManager.Release(_accumulatedGroggyDamageEffect);
            _accumulatedGroggyDamageEffect = null;
        }

        foreach (var effect in _activeEffects)
        {
            // Only live, active entries go back to the pool; the list is cleared in every case.
            if (effect != null && effect.gameObject.activeInHierarchy)
            {
                PoolManager.Release(effect);
            }
        }
        _activeEffects.Clear();

        base.Initialize(entity, withRemove);

        ChangeSliderType(PingType.Boss);

        _phaseTileMaterial = phaseTileImage.material;
        // Sets the phase tile shader's segment properties, then marks the image dirty so the UI
        // redraws with the new values.
        _phaseTileMaterial.SetFloat(SegmentPerProperty, 1000f);
        _phaseTileMaterial.SetFloat(SegmentThickness, 300f);
        _phaseTileMaterial.SetFloat(IsEnableBigSegment, 0);
        phaseTileImage.SetMaterialDirty();

        // Lets OnMonsterStateChanged shatter the accumulated groggy chunk when groggy ends.
        _bossBase.MonsterStateController.OnRpcMonsterStateChanged += OnMonsterStateChanged;

        normalDamageEffectImage.gameObject.SetActive(false);
        groggyDamageEffectImage.gameObject.SetActive(false);

        timerText.gameObject.SetActive(true);

        // Resting position of the timer, which every shake stop restores.
        _timerOriginalPosition = timerText.rectTransform.anchoredPosition;
        // Captured before ResetTimerText, which puts this color back on the bar.
        _healthBarOriginalColor = healthImage.color;
        
        ResetTimerText();
        
        // Fire-and-forget loop that lasts until the element is destroyed or the boss is null or
        // dead.
        UpdateTimerDisplayAsync().Forget();
    }

    private void OnMonsterStateChanged(MonsterState state)
    {
        var isGroggyActive = state.HasFlagNonAlloc(MonsterState.Groggy);

        // The reference is cleared right away, before the shatter finishes, so the next groggy
        // phase starts a new chunk.
        if (_wasGroggy && !isGroggyActive && _accumulatedGroggyDamageEffect != null)
        {
            GroggyBreakEffectAsync(_accumulatedGroggyDamageEffect).Forget();
            _accumulatedGroggyDamageEffect = null;
        }

        _wasGroggy = isGroggyActive;
    }

    private void Update()
    {
        if (_bossBase == null) return;

        if (!_timerWasActive && _bossBase.IsAwakenTimerActive)
        {
            _timerWasActive = true;
        }
        
        // Awakening requires all three: the timer was seen running, it has stopped, and no time
        // remains. The _isAwakened latch makes this fire only once.
        if (!_isAwakened && _timerWasActive && !_bossBase.IsAwakenTimerActive && _bossBase.AwakenTimeRemaining <= 0)
        {
            OnBossAwakened();
        }
    }

    private void OnBossAwakened()
    {
        _isAwakened = true;
        healthImage.color = Color.red;
        HideTimerText();
    }

    protected override void UpdateSlider(bool createEffect = true)
    {
        var size = fillContainer.rect.size;
        // Guards the division below; with no max health the bar is drawn full width and reads
        // "0/0".
        if (MaxHealth <= 0)
        {
            healthImage.rectTransform.sizeDelta = new Vector2(size.x, size.y);
            healthImage.rectTransform.anchoredPosition = new Vector2(0, 0);
            healthText.text = "0/0";
            return;
        }

        // Example: Health 750, MaxHealth 1000 and a 400-wide container give a ratio of 0.75 and a
        // 300-wide fill.
        var ratio = Mathf.Clamp01(Health / MaxHealth);
        healthImage.rectTransform.sizeDelta = new Vector2(size.x * ratio, size.y);
        healthImage.rectTransform.anchoredPosition = new Vector2(0, 0);

        var clampHealth = Health < 0 ? 0 : Health;
        if (createEffect)
            HealthChangeEffect(_previousHealth, clampHealth, MaxHealth);

        _previousHealth = clampHealth;
        var convertedHealth = (int)MaxHealth;
        // N0 adds group separators using the current culture, so for example "750/1,000".
        healthText.text = $"{(int)clampHealth:N0}/{convertedHealth:N0}";
        
        // Re-applies red on every redraw so that an awakened boss keeps the red bar.
        if (_isAwakened)
        {
            healthImage.color = Color.red;
        }
    }

    /// <summary>
    /// Turns a health drop into a chunk spanning from the new fill edge to the old one. Example:
    /// width 400, max 1000, health 800 to 750 gives previousWidth 320, currentWidth 300 and a
    /// 20-wide chunk at x 300.
    /// </summary>
    private void HealthChangeEffect(float previousHealth, float health, float maxHealth)
    {
        var size = fillContainer.rect.size;
        var monsterState = _bossBase.MonsterStateController.MonsterState;
        var groggyActive = monsterState.HasFlagNonAlloc(MonsterState.Groggy);

        // Capped at the bar width because the previous health can exceed the current max.
        var previousWidth = Mathf.Min(size.x * (previousHealth / maxHealth), size.x);
        var currentWidth = size.x * (health / maxHealth);

        // Heals and unchanged health produce no chunk; OnMaxHpChanged relies on this by syncing
        // _previousHealth first.
        if (previousHealth <= health)
            return;

        if (currentWidth < 0)
            currentWidth = 0;

        // A 4-unit minimum keeps very small hits visible.
        var effectWidth = Mathf.Max(previousWidth - currentWidth, 4f);

        if (groggyActive)
        {
            if (_accumulatedGroggyDamageEffect == null)
            {
                _accumulatedGroggyDamageEffect = PoolManager.Get(groggyDamageEffectImage, groggyDamageEffectImage.transform.parent);
                _accumulatedGroggyDamageEffect.color = groggyDamageEffectImage.color;
                _accumulatedGroggyDamageEffect.rectTransform.localScale = Vector3.one;
                _accumulatedGroggyDamageEffect.rectTransform.localRotation = Quaternion.identity;
                _accumulatedGroggyDamageEffect.rectTransform.anchoredPosition = new Vector2(currentWidth, 0);
                _accumulatedGroggyDamageEffect.rectTransform.sizeDelta = new Vector2(effectWidth, size.y);
                _accumulatedGroggyDamageEffect.gameObject.SetActive(true);
            }
            else
            {
                // Extends the existing chunk by the raw gap, without the 4-unit minimum, and moves
                // its left edge to the new fill edge. Example: a chunk at x 300 with width 20, hit
                // down to 280, becomes 40 wide at x 280.
                var currentSize = _accumulatedGroggyDamageEffect.rectTransform.sizeDelta;
                var additionalWidth = previousWidth - currentWidth;
                _accumulatedGroggyDamageEffect.rectTransform.sizeDelta = new Vector2(currentSize.x + additionalWidth, currentSize.y);
                _accumulatedGroggyDamageEffect.rectTransform.anchoredPosition = new Vector2(currentWidth, 0);
            }
        }
        else
        {
            // While a groggy chunk is still pending, non-groggy hits spawn no chunk.
            if (_accumulatedGroggyDamageEffect == null)
            {
                var image = PoolManager.Get(normalDamageEffectImage, normalDamageEffectImage.transform.parent);
                image.color = normalDamageEffectImage.color;
                image.rectTransform.anchoredPosition = new Vector2(currentWidth, 0);
                image.rectTransform.sizeDelta = new Vector2(effectWidth, size.y);
                image.gameObject.SetActive(true);
                _activeEffects.Add(image);

                BreakEffectAsync(image).Forget();
                hitEffect.Play();
                hitAnimation.DORestart();
            }
        }
    }

    /// <summary>
    /// Flies a single chunk off for 1 s, ignoring time scale: it fades, spins randomly, shrinks to
    /// zero and drifts 50 to the right and up to 100 up or down. Only the move is awaited, and all
    /// four motions run together. If the element is destroyed, the token cancels the await and the
    /// cleanup below does not run.
    /// </summary>
    private async UniTask BreakEffectAsync(Image image)
    {
        var moveX = 50f;
        var position = image.rectTransform.anchoredPosition;
        var toY = position.y + Random.Range(-100f, 100f);

        var to = new Vector2(position.x + moveX, toY);
        var duration = 1f;

        // Reparents to the grandparent so the chunk leaves the bar's container while it flies,
        // then resets scale for the new parent.
        image.transform.SetParent(image.transform.parent.parent);
        image.transform.localScale = Vector3.one;

        LMotion.Create(1f, 0f, duration)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToColorA(image)
            .ToUniTask(destroyCancellationToken).Forget();
        
        LMotion.Create(Vector3.zero, new Vector3(0, 0, Random.Range(-360f, 360f)), duration)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToLocalEulerAngles(image.rectTransform)
            .ToUniTask(destroyCancellationToken).Forget();

        LMotion.Create(Vector3.one, Vector3.zero, duration)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToLocalScale(image.rectTransform)
            .ToUniTask(destroyCancellationToken).Forget();
        
        await LMotion.Create(position, to, duration)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToAnchoredPosition(image.rectTransform)
            .ToUniTask(destroyCancellationToken);
        
        _activeEffects.Remove(image);

        // Releases the chunk only if it is still active, matching the check in Initialize and
        // RemoveHpBar.
        if (image.gameObject.activeInHierarchy)
        {
            PoolManager.Release(image);
        }
    }

    /// <summary>
    /// Cuts the groggy chunk into strips about 2 units wide and animates each one away. Example: a
    /// 45-wide chunk gives 22 strips of about 2.045 each, and anything under 4 wide gives a single
    /// strip. The source shrinks by one strip per iteration and is released only after every
    /// strip's task has finished.
    /// </summary>
    private async UniTask GroggyBreakEffectAsync(Image image)
    {
        var size = image.rectTransform.sizeDelta;
        var fragmentCount = Mathf.Max(1, (int)(size.x / 2));
        var fragmentWidth = size.x / fragmentCount;

        var fragmentTasks = new UniTask[fragmentCount];

        for (var i = 0; i < fragmentCount; i++)
        {
            var fragment = PoolManager.Get(groggyDamageEffectImage, image.transform.parent);
            fragment.rectTransform.sizeDelta = new Vector2(fragmentWidth, size.y);
            fragment.rectTransform.anchoredPosition = new Vector2(
                image.rectTransform.anchoredPosition.x + i * fragmentWidth,
                image.rectTransform.anchoredPosition.y);
            fragment.gameObject.SetActive(true);

            image.rectTransform.sizeDelta = new Vector2(
                image.rectTransform.sizeDelta.x - fragmentWidth,
                image.rectTransform.sizeDelta.y);

            // Delay falls as i rises, so the rightmost strip starts first. With 22 strips, i 0
            // waits 0.11 s and i 21 waits 0.005 s.
            var delay = (fragmentCount - i) * 0.005f;
            // With 22 strips, i 0, 10 and 20 play particles, so three in total.
            var playEffect = i % 10 == 0; // 성능 개선, 10번째 조각마다 효과 재생

            fragmentTasks[i] = BreakFragmentAsync(fragment, delay, playEffect);
        }

        await UniTask.WhenAll(fragmentTasks);
        PoolManager.Release(image);
    }

    /// <summary>
    /// After its stagger delay, sends one strip 50 to 150 units in a random direction over 1 s,
    /// fading, spinning and shrinking it, and optionally plays a pooled particle. The strip returns
    /// to the pool when the move completes.
    /// </summary>
    private async UniTask BreakFragmentAsync(Image fragment, float delay, bool playEffect)
    {
        await UniTask.WaitForSeconds(delay, cancellationToken: destroyCancellationToken);

        var duration = 1f;

        var startPos = fragment.rectTransform.anchoredPosition;

        var angle = Random.Range(0f, 360f) * Mathf.Deg2Rad;
        var targetDistance = Random.Range(50f, 150f);

        var targetPos = new Vector2(
            startPos.x + Mathf.Cos(angle) * targetDistance,
            startPos.y + Mathf.Sin(angle) * targetDistance);
        
        fragment.transform.SetParent(fragment.transform.parent.parent);
        fragment.transform.localScale = Vector3.one;

        if (playEffect)
        {
            var fragmentParticle = PoolManager.Get(groggyHitEffect, fragment.transform.parent);
            fragmentParticle.transform.position = fragment.transform.position;
            fragmentParticle.Play();
            groggyHitAnimation.DORestart();

            // The particle is held for the same 1 s as the strip's motion and then pooled.
            ReleaseParticleAsync(fragmentParticle, duration).Forget();
        }
        
        LMotion.Create(1f, 0f, duration)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToColorA(fragment)
            .ToUniTask(destroyCancellationToken).Forget();
        
        LMotion.Create(Vector3.zero, new Vector3(0, 0, Random.Range(-360f, 360f)), duration)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToLocalEulerAngles(fragment.rectTransform)
            .ToUniTask(destroyCancellationToken).Forget();

        LMotion.Create(Vector3.one, Vector3.zero, duration)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToLocalScale(fragment.rectTransform)
            .ToUniTask(destroyCancellationToken).Forget();
        
        await LMotion.Create(startPos, targetPos, duration)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToAnchoredPosition(fragment.rectTransform)
            .ToUniTask(destroyCancellationToken);
        
        PoolManager.Release(fragment);
    }

    private async UniTask ReleaseParticleAsync(ParticleSystem particle, float delay)
    {
        await UniTask.WaitForSeconds(delay, cancellationToken: destroyCancellationToken);
        PoolManager.Release(particle);
    }

    /// <summary>
    /// The tile material's health property gets max health plus the current shield, and both
    /// segment flags are turned off. Setting _previousHealth to Health before UpdateSlider means
    /// the redraw spawns no chunk, and the pending groggy chunk is dropped because its width was
    /// measured against the old max.
    /// </summary>
    protected override void OnMaxHpChanged(float oldValue, float value)
    {
        var health = value + TargetEntity.Shield.ShieldAmount;
        TileMaterial.SetFloat(HealthProperty, health);
        TileMaterial.SetFloat(IsEnableSegment, 0);
        TileMaterial.SetFloat(IsEnableBigSegment, 0);
        tileImage.material = TileMaterial;
        tileImage.SetMaterialDirty();

        MaxHealth = value;
        _previousHealth = Health;

        if (_accumulatedGroggyDamageEffect != null)
        {
            PoolManager.Release(_accumulatedGroggyDamageEffect);
            _accumulatedGroggyDamageEffect = null;
        }

        UpdateSlider();
    }

    /// <summary>
    /// Polls every 0.1 s and stops when the boss reference is lost or the boss dies; destruction
    /// cancels the wait.
    /// </summary>
    private async UniTask UpdateTimerDisplayAsync()
    {
        while (!destroyCancellationToken.IsCancellationRequested)
        {
            await UniTask.WaitForSeconds(0.1f, cancellationToken: destroyCancellationToken);
            
            if (_bossBase == null || _bossBase.CurrentEntity.IsDead)
            {
                break;
            }
            
            UpdateTimerDisplay();
        }
    }

    private void UpdateTimerDisplay()
    {
        var timeRemaining = _bossBase.AwakenTimeRemaining;
            
        // At zero or below, the last text is left in place and Update's awaken check takes over.
        if (timeRemaining <= 0) return;

        // Example: 125.7 s gives minutes 2 and seconds 5, shown as "02:05".
        var minutes = Mathf.FloorToInt(timeRemaining / WarningTime);
        var seconds = Mathf.FloorToInt(timeRemaining % WarningTime);
        timerText.text = $"{minutes:00}:{seconds:00}";
        
        if (timeRemaining <= WarningTime)
        {
            timerText.color = Color.red;
            // Starts a shake only when none is running, so the 0.1 s polling does not restart it
            // every tick.
            if (_shakeTimerTween == null || !_shakeTimerTween.IsActive())
            {
                ShakeTimer();
            }
        }
        else
        {
            timerText.color = Color.white;

            // Leaving the warning range stops the shake and puts the text back at rest.
            if (_shakeTimerTween != null && _shakeTimerTween.IsActive())
            {
                _shakeTimerTween.Kill();
                timerText.rectTransform.anchoredPosition = _timerOriginalPosition;
            }
        }
    }

    private void HideTimerText()
    {
        // The tween is killed before the position is restored so that it cannot move the text
        // again.
        if (_shakeTimerTween != null && _shakeTimerTween.IsActive())
        {
            _shakeTimerTween.Kill();
        }
        
        timerText.rectTransform.anchoredPosition = _timerOriginalPosition;
        timerText.gameObject.SetActive(false);
    }

    /// <summary>
    /// Also restores the bar color and clears the awakened latch, returning the element to its
    /// pre-countdown look.
    /// </summary>
    private void ResetTimerText()
    {
        timerText.gameObject.SetActive(true);
        timerText.color = Color.white;
        timerText.text = "00:00";
        timerText.rectTransform.anchoredPosition = _timerOriginalPosition;
        
        healthImage.color = _healthBarOriginalColor;
        _isAwakened = false;
        
        _shakeTimerTween?.Kill();
        _shakeTimerTween = null;
    }

    /// <summary>
    /// Shakes the timer in an endless loop that ignores time scale. The text is reset to its rest
    /// position first so the offsets from an earlier shake do not stack.
    /// </summary>
    private void ShakeTimer()
    {
        if (_bossBase.AwakenTimeRemaining > WarningTime)
            return;

        _shakeTimerTween?.Kill();
        timerText.rectTransform.anchoredPosition = _timerOriginalPosition;
        
        _shakeTimerTween = timerText.rectTransform
            .DOShakeAnchorPos(0.5f, 5f, 10, 90)
            .SetEase(Ease.InOutQuad)
            .SetLoops(-1)
            .SetUpdate(isIndependentUpdate: true);
    }

    /// <summary>
    /// Effects are released before base.RemoveHpBar, and the singleton is notified before this
    /// element goes back to the pool last.
    /// </summary>
    public override void RemoveHpBar(AttackEvent attackEvent)
    {
        HideTimerText();
        
        if (_accumulatedGroggyDamageEffect != null)
        {
            PoolManager.Release(_accumulatedGroggyDamageEffect);
            _accumulatedGroggyDamageEffect = null;
        }
        
        foreach (var effect in _activeEffects)
        {
            if (effect != null && effect.gameObject.activeInHierarchy)
            {
                PoolManager.Release(effect);
            }
        }
        _activeEffects.Clear();
        
        base.RemoveHpBar(attackEvent);
        NetworkSingleton<BossHpSlider>.Instance.OnElementRemoved(this); 
        PoolManager.Release(this);
    }
}
