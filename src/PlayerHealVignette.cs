/*
 * Flashes a screen-sized sprite and particle effect when the local player is healed. Start
 * subscribes to local player initialization, which moves the heal subscription to the current
 * local player. Each heal sets the sprite alpha from the size of the heal, then fades it to 0 over
 * 1.7 seconds while the particles stop halfway through. UpdateSize scales the object and the
 * particle shape to the camera view, and the sprite starts fully transparent.
 */
using Code.Scripts.Player;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Helpers;
using UnityEngine;

public class PlayerHealVignette : ART_FitToScreenSize
{
    [SerializeField] private float _fromAlpha = 0.3f;
    [SerializeField] private float _padding;
    private SpriteRenderer _spriteRenderer;
    private ParticleSystem _particleSystem;
    private Tweener _healTween;
    private Player _player;

    public void Awake()
    {
        _spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        _particleSystem = GetComponentInChildren<ParticleSystem>();
        Camera = GetComponentInParent<Camera>();
        UpdateEventHelper.Create(OnUpdate);
        
        Color color = _spriteRenderer.color;
        _spriteRenderer.color = new Color(color.r, color.g, color.b, 0f);
    }
    protected override void Start()
    {
        PlayerManager.OnLocalPlayerInitialized += OnLocalPlayerInitialized;
        
        MonoSingleton<VignetteController>.Instance.RegisterVignetteObject(this);
    }

    private void OnLocalPlayerInitialized()
    {
        // Unsubscribes from the previous local player first, so only one player triggers the
        // effect.
        if (_player != null)
            _player.OnClientHealTaken -= PlayHealTween;
        _player = LocalPlayer.Player;
        _player.OnClientHealTaken += PlayHealTween;
    }

    private void OnDestroy()
    {
        PlayerManager.OnLocalPlayerInitialized -= OnLocalPlayerInitialized;
        if (_player != null)
            _player.OnClientHealTaken -= PlayHealTween;
    }

    /// <summary>
    /// This is an empty override, so the base LateUpdate does not run.
    /// </summary>
    protected override void LateUpdate()
    {
    }

    protected override void OnEnable()
    {
    }

    protected override void UpdateSize()
    {
        if (Camera == null)
            return;

        // 카메라의 뷰포트를 월드 좌표로 변환
        var bottomLeft = Camera.ViewportToWorldPoint(Vector3.zero);
        var topRight = Camera.ViewportToWorldPoint(Vector3.one);

        // 화면 크기 계산
        float width = topRight.x - bottomLeft.x;
        float height = topRight.y - bottomLeft.y;

        
        
        // 화면 크기에 맞게 스케일 설정
        transform.localScale = new Vector3(width, height, 1);
        
        if (_particleSystem != null)
        {
            ParticleSystem.ShapeModule shape = _particleSystem.shape;
            // Vertical padding is scaled by the aspect ratio: with width 20, height 10 and padding
            // 2, the shape is 18 by 9.
            shape.scale = new Vector3(width - _padding, height - _padding * (height / width), shape.scale.z);
        }
    }
    

    public void PlayHealTween(HealEvent healEvent)
    {
        // Heals that start at or above max health are ignored.
        if (healEvent.BeforeHealth >= _player.Stat.MaxHealth.Value)
            return;

        // A new heal kills the running fade, so only one tween controls the alpha.
        if (_healTween != null)
            _healTween.Kill();

        // Extra alpha grows with the size of the heal, up to 0.4 at a third of max health: healing
        // 10 of 100 gives 0.3, so 0.12 is added to _fromAlpha.
        float targetAlpha = Mathf.Lerp(0f, 0.4f, Mathf.Clamp01(healEvent.HealAmount / _player.Stat.MaxHealth.Value * 3f));
        Color color = _spriteRenderer.color;
        _spriteRenderer.color = new Color(color.r, color.g, color.b, _fromAlpha + targetAlpha);
        _particleSystem.Play();
        UniTask.Delay(200).Forget();
        bool stopped = false;
        _healTween = _spriteRenderer.DOFade(0, 1.7f)
            .OnUpdate(() =>
            {
                if(stopped)
                    return;

                // Stops the particles once the fade is half done; the flag keeps this from running
                // again on later updates.
                if (_healTween.ElapsedPercentage(true) >= 0.5f)
                {
                    _particleSystem.Stop();
                    stopped = true;
                }
            })
            .OnComplete(() =>
            {
                _particleSystem.Stop();
            });
    }
}
