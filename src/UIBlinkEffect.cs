/*
 * Sweeps a child blinker across this object's rect, clipped by an Image whose sprite is copied
 * from the parent Image. Blink runs top to bottom and ReverseBlink bottom to top; each first
 * restretches the rect and rescales the blinker, then binds a 0.2-second unscaled LitMotion tween
 * to the blinker's anchoredPosition.
 */
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using UnityEngine;
using UnityEngine.UI;


//親オブジェクトの画像でマスクをかけて、anchoredPositionを動かすだけ。
[RequireComponent(typeof(Image))]
public class UIBlinkEffect : MonoBehaviour
{
    [SerializeField] private RectTransform blinker;

    private Image _maskImage;
    private RectTransform _rectTransform;
    private CancellationSource _cancellationTokenSource;
    private Image _parentImage;

    private void Awake()
    {
        // Built from destroyCancellationToken, which Unity cancels when this behaviour is
        // destroyed.
        _cancellationTokenSource = new CancellationSource(destroyCancellationToken);
        _maskImage = GetComponent<Image>();
        _rectTransform = GetComponent<RectTransform>();
        // Hidden until the first sweep, and nothing here hides it again once a sweep ends.
        blinker.gameObject.SetActive(false);

        if (transform.parent != null)
        {
            _parentImage = transform.parent.GetComponent<Image>();
            if (_parentImage != null)
            {
                _maskImage.sprite = _parentImage.sprite;
            }
        }
    }

    private void ResetTransform()
    {
        _rectTransform.anchorMin = new Vector2(0, 0);
        _rectTransform.anchorMax = new Vector2(1f, 1f);
        _rectTransform.offsetMin = new Vector2(0, 0);
        _rectTransform.offsetMax = new Vector2(0, 0);
        // Uniform scale equal to this rect's width, so blinker.rect.height * localScale.x below is
        // the blinker's drawn height.
        blinker.localScale =
            new Vector3(_rectTransform.rect.width, _rectTransform.rect.width, 1f);
    }

    public async UniTask Blink()
    {
        // Recopied on each blink so that a parent sprite changed since Awake is still used as the
        // mask.
        _maskImage.sprite = _parentImage.sprite;

        ResetTransform();

        _cancellationTokenSource.Cancel();
        blinker.gameObject.SetActive(true);
        blinker.anchoredPosition = new Vector2(0, _rectTransform.rect.height);

        // Example: a 300x100 rect with a blinker rect of height 1 gives scale 300, so the blinker
        // moves from y 100 to y -400, fully past the bottom edge; unscaled time lets it run while
        // Time.timeScale is 0.
        await LMotion.Create(new Vector2(0, _rectTransform.rect.height),
                new Vector2(0, -(_rectTransform.rect.height + blinker.rect.height * blinker.localScale.x)), 0.2f)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToAnchoredPosition(blinker)
            .ToUniTask(_cancellationTokenSource.Token);
    }

    public async UniTask ReverseBlink()
    {
        ResetTransform();
        _cancellationTokenSource.Cancel();
        blinker.gameObject.SetActive(true);
        blinker.anchoredPosition = new Vector2(0, -(_rectTransform.rect.height + blinker.rect.height * blinker.localScale.x));

        await LMotion.Create(new Vector2(0, -(_rectTransform.rect.height + blinker.rect.height * blinker.localScale.x)),
                new Vector2(0, _rectTransform.rect.height), 0.2f)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToAnchoredPosition(blinker)
            .ToUniTask(_cancellationTokenSource.Token);
    }
}
