/*
 * Adds a hold meter to the key prompt. While the key is held and the player's key state has the
 * configured flag, progress grows and is written, clamped to 0–1, to the _Progress property of
 * this image's own material copy. Releasing the key or showing the prompt resets progress to zero.
 */
using UnityEngine;
using UnityEngine.UI;

public class KeyHoldButtonUI : KeyButtonUI
{
    [SerializeField]
    private Image _renderer;

    [SerializeField]
    private float _progressTime = 3f;

    private Material _material;
    private float _progress;
    private static readonly int ProgressHash = Shader.PropertyToID("_Progress");
    
    private bool _isHold = false;
    
    private PlayerKeyStateMachine _playerKeyState;
    [SerializeField]
    private PlayerKeyState _canHoldKeyState;
    
    private Player _player;
    
    private void Awake()
    {
        // The copy keeps progress from appearing on every image that shares the original material;
        // OnDestroy frees it.
        _material = new Material(_renderer.material);
        _renderer.material = _material;
        
        _playerKeyState = GetComponentInParent<PlayerKeyStateMachine>();
        _player = GetComponentInParent<Player>();
    }

    public override void Show()
    {
        ResetHoldButton();
        base.Show();
    }

    protected override void Update()
    {
        base.Update();

        if (Input.GetKey(KyCode) && !_isHold)
        {
            _isHold = true;

            ResetHoldButton();
        }

        if (_isHold && _playerKeyState.PlayerKeyState.HasFlagNonAlloc(_canHoldKeyState))
        {
            // Progress reaches 1 after _progressTime divided by eat speed; with 3 seconds and eat
            // speed 1.5, that takes 2 seconds.
            _progress += Time.deltaTime / _progressTime * _player.PlayerStat.EatSpeed.Value;
            _material.SetFloat(ProgressHash, Mathf.Clamp(_progress, 0.0f, 1.0f));
        }


        if (Input.GetKeyUp(KyCode))
        {
            _isHold = false;
            
            ResetHoldButton();
        }
    }

    private void ResetHoldButton()
    {
        // Show can run before Awake has created the material copy, and this guard skips the reset
        // in that case.
        if (_material == null)
        {
            return;
        }
        
        _progress = 0;
        _material.SetFloat(ProgressHash, _progress);
    }

    private void OnDestroy()
    {
        if (_material)
        {
            Destroy(_material);
            _material = null;
        }
    }
}
