/*
 * Shows a temporary close-up. ShowUI enables a second camera over a target and plays a UI
 * animation. A timed sequence then plays an effect, optionally fills one progress circle, shakes
 * the UI and hides both UI and camera again after about 3.5 seconds. If following is asked for,
 * the camera tracks the target each frame until that sequence ends or a newer follow starts.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

[SingletonLifeTime(LifeTime.Scene)]
public class PillarCameraAndUI : MonoSingleton<PillarCameraAndUI>
{
    [SerializeField]                        private Animator _uiAnimator;
    [SerializeField]                        private Camera _camera;
    /// <summary>
    /// Height above the target, shared by ShowUI and the follow loop.
    /// </summary>
    private float _cameraYOffset;

    private static readonly int Show = Animator.StringToHash("Show");
    private static readonly int Hide = Animator.StringToHash("Hide");
    
    [SerializeField]                        private List<Image> _circleImages;
    
    [SerializeField]                        private GameObject _circlesParent;
    
    [SerializeField]                        private Color _circleEmptyColor;
    [SerializeField]                        private Color _circleFilledColor;
    
    [SerializeField]                        private Image _effectObject;
    
    
    private Vector2 _initPos;
    private RectTransform _rectTransform;
    
    protected override void Awake()
    {
        base.Awake();
        ResetUI();
        _camera.gameObject.SetActive(false);
        _rectTransform = _uiAnimator.GetComponent<RectTransform>();
        _initPos = _rectTransform.anchoredPosition;
    }

    private void OnEnable()
    {
        ResetUI();
    }

    /// <summary>
    /// Returns the UI to its idle state; runs on Awake and each OnEnable, so filled circles stay
    /// filled until the object is re-enabled.
    /// </summary>
    private void ResetUI()
    {
        _uiAnimator.gameObject.SetActive(false);
        _effectObject.rectTransform.localScale = Vector3.one;

        foreach (var circle in _circleImages)
        {
            circle.color = _circleEmptyColor;
        }
    }

    public void ShowUI(Transform targetTransform, int index = -1, bool isFollowing = false, float cameraSize = 4f, float yOffset = 1f)
    {
        // An index of -1 fills no circle, so the circles are hidden.
        _circlesParent.SetActive(index != -1);
        _cameraYOffset = yOffset;
        _camera.orthographicSize = cameraSize;
        _camera.gameObject.SetActive(true);
        // Example: target (2, 3, 0) with yOffset 1 puts the camera at (2, 4, -10).
        _camera.transform.position = targetTransform.position + Vector3.back * 10 + Vector3.up * _cameraYOffset;
        _uiAnimator.gameObject.SetActive(true);
        _uiAnimator.SetTrigger(Show);
        _effectObject.rectTransform.localScale = Vector3.one;
        
        if (isFollowing)
            FollowTarget(targetTransform).Forget();
        WaitTask(index).Forget();
    }

    private CancellationTokenSource _followCancellationTokenSource;
    
    private async UniTask FollowTarget(Transform targetTransform)
    {
        // Cancelling the previous source ends any earlier follow loop, so only the latest target
        // is tracked; the link to destroyCancellationToken ends the loop on destroy.
        _followCancellationTokenSource?.Cancel();
        _followCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

        while (!_followCancellationTokenSource.IsCancellationRequested)
        {
            var camPos = targetTransform.position + Vector3.back * 10 + Vector3.up * _cameraYOffset;
            _camera.transform.position = camPos;
            await UniTask.Yield(_followCancellationTokenSource.Token);
        }
    }
    
    /// <summary>
    /// Timeline from ShowUI: at 1.65 s the effect grows to 3x over 0.3 s and the circle fades to
    /// filled while the UI shakes for 0.17 s; at 3.15 s Hide fires, and about 0.33 s later UI and
    /// camera switch off.
    /// </summary>
    private async UniTask WaitTask(int index)
    {
        await UniTask.WaitForSeconds(1.65f, cancellationToken: this.GetCancellationTokenOnDestroy());
        _effectObject.rectTransform.DOScale(Vector3.one * 3f, 0.3f).SetEase(Ease.Linear);
        
        if (index != -1)
            _circleImages[index].DOColor(_circleFilledColor, 0.1f).SetEase(Ease.OutCubic);

        // Captured before shaking, so the UI can be moved and then snapped back to it.
        Vector3 originPos = _uiAnimator.transform.localPosition;
        _uiAnimator.transform.DOShakePosition(0.17f, 20f, 20, 180, false, false, ShakeRandomnessMode.Full)
            .OnComplete(() =>
            {
                _uiAnimator.transform.DOLocalMove(originPos, 0.05f).OnComplete((() => { _uiAnimator.transform.localPosition = originPos; }));
            });

        await UniTask.WaitForSeconds(1.5f, cancellationToken: this.GetCancellationTokenOnDestroy());
        _uiAnimator.SetTrigger(Hide);
        await UniTask.WaitForSeconds(0.333333333f, cancellationToken: this.GetCancellationTokenOnDestroy());
        
        _uiAnimator.gameObject.SetActive(false);
        _camera.gameObject.SetActive(false);
        _followCancellationTokenSource?.Cancel();
    }
}
