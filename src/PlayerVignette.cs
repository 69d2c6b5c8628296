/*
 * Pulses a screen-sized sprite while the local player's health is below a third of max health.
 * When the local player is initialized, this subscribes to health and max health changes and
 * builds a paused looping fade. Each health change rebuilds the loop, with strength and speed
 * taken from the health ratio. UpdateVignette pauses the loop and hides the sprite at a third or
 * above, or on death, and setting IsEnable to false pauses the loop.
 */
using Code.Scripts.Player;
using DG.Tweening;
using Helpers;
using UnityEngine;

public class PlayerVignette : ART_FitToScreenSize
{
    [SerializeField] private float _fromAlpha = 0.3f;
    [SerializeField] private float _toAlphaFactor = 0.1f;
    [SerializeField] private float _minTweenDuration = 0.5f;
    [SerializeField] private float _maxTweenDuration = 1.5f;
    
    private Tweener _yoyoTweener;
    private bool _isEnable = true;
    private Player _player;
    private SpriteRenderer _spriteRenderer;

    public bool IsEnable
    {
        get => _isEnable;
        set
        {
            _isEnable = value;
            if(_isEnable == false || _spriteRenderer == null)
                _yoyoTweener?.Pause();
        }
    }

    public void Awake()
    {
        _spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        Camera = GetComponentInParent<Camera>();
        UpdateEventHelper.Create(OnUpdate);
    }
    protected override void Start()
    {
        PlayerManager.OnLocalPlayerInitialized += OnLocalPlayerInitialized;
        
        MonoSingleton<VignetteController>.Instance.RegisterVignetteObject(this);
    }

    private void OnDestroy()
    {
        PlayerManager.OnLocalPlayerInitialized -= OnLocalPlayerInitialized;
    }

    protected override void LateUpdate()
    {
    }

    protected override void OnEnable()
    {
    }

    private void OnLocalPlayerInitialized()
    {
        _player = LocalPlayer.Player;
        _isEnable = true;
        
        _player.Stat.MaxHealth.OnValueChanged += (_,_) => UpdateVignette();
        
        _player.OnClientHealthChangedWithOldValue += OnClientHealthChangedWithOldValue;
        // Server-side health changes go to the same handler as client ones.
        _player.OnServerHealthChangedWithOldValue += OnClientHealthChangedWithOldValue;

        // The yoyo loop fades between _fromAlpha + _toAlphaFactor and _fromAlpha, and it is kept
        // paused instead of killed so it can be restarted later.
        _yoyoTweener = _spriteRenderer
                .DOFade(_fromAlpha, _maxTweenDuration)
                .SetEase(Ease.InOutQuad)
                .SetLoops(-1, LoopType.Yoyo)
                .From(_fromAlpha + _toAlphaFactor)
                .SetAutoKill(false)
                .Pause();
            
        Color color = _spriteRenderer.color;
        _spriteRenderer.color = new Color(color.r, color.g, color.b, 0f);
    }

    private void OnClientHealthChangedWithOldValue(float old, float cur)
    {
        // Multiplying the ratio by 3 maps 0 to a third of health onto 0 to 1. At 20 of 100 health
        // the factor is 0.6, which gives an alpha swing of 0.4 - 0.35 * 0.6 = 0.19 and, with the
        // default durations, a loop of 1.1 s.
        float newPower = GetHealthRatio() * 3;
        _toAlphaFactor = Mathf.Lerp(0.4f, 0.05f, newPower);
        float tweenDuration = Mathf.Lerp(_minTweenDuration, _maxTweenDuration, newPower);

        if (_isEnable && GetHealthRatio() <= 1f / 3 && !_player.IsDead)
        {
            // Kills the loop and builds it again with the new duration and start alpha, then
            // restarts it.
            _yoyoTweener?.Kill();
            
            _yoyoTweener = _spriteRenderer
                .DOFade(_fromAlpha, tweenDuration)
                .SetEase(Ease.InOutQuad)
                .SetLoops(-1, LoopType.Yoyo)
                .From(_fromAlpha + _toAlphaFactor)
                .SetAutoKill(false)
                .Pause();
            
            _yoyoTweener?.Restart();
        }
        
        UpdateVignette();
    }
    
    private void UpdateVignette()
    {
        if(_isEnable == false)
            return;
        
        if(_spriteRenderer == null)
            return;
        
        if (GetHealthRatio() >= 1f / 3 || _player.IsDead)
        {
            _yoyoTweener.Pause();
            
            Color color = _spriteRenderer.color;
            _spriteRenderer.color = new Color(color.r, color.g, color.b, 0f);
        }
    }

    private float GetHealthRatio()
    {
        return _player.Health / _player.Stat.MaxHealth.Value;
    }
}
