/*
 * Animates a slot-machine reveal on the SlotMachine on the same object. PlayAsync starts the
 * reels, steps through a rank sequence with tint, shake, particle and backdrop effects, then stops
 * on a result sprite. ExitAsync then shows the optional result text and hides the panel. Call them
 * in that order, since ExitAsync reads the text PlayAsync stores and clears IsPresenting at its
 * end. CancelPresentation is the abrupt exit for an interrupted run.
 */
using Ami.Extension;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using System;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SlotMachinePresenter : NetworkBehaviour
{
    /// <summary>
    /// Indexed through RankToColorIndex (Common 0, Epic 1, Legendary 2). Legendary also uses
    /// entries 0 and 2 as a particle gradient, so at least three colors are needed.
    /// </summary>
    [SerializeField] protected Color[] colors = Array.Empty<Color>();

    [SerializeField] private Image effectImage;
    [SerializeField] private ParticleSystem particleSystem;
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private Image rankImage;
    [SerializeField] private Image rankImage2;
    [SerializeField] private Image rankImage3;
    [SerializeField] private TMP_Text amountText;
    [SerializeField] private RectTransform slotMachineTransform;
    [SerializeField] private DOTweenAnimation backdropAnimation;
    [SerializeField] private Image backdropImage;

    /// <summary>
    /// 데이터와 서버 응답을 받아 슬롯 연출을 실행한다.
    /// 각 슬롯 인덱스에 들어갈 sprite는 외부에서 주입한다.
    /// </summary>
    public readonly struct PresentationData
    {
        /// <summary>
        /// SlotMachine에 표시될 rank 시퀀스.
        /// 마지막 요소는 최종 결과(resultRankIndex)와 같아야 한다.
        /// </summary>
        public Data.Rank[] RankSequence { get; init; }
        /// <summary>
        /// RankSequence 안에서 실제 결과가 되는 인덱스.
        /// </summary>
        public int ResultRankIndex { get; init; }
        /// <summary>
        /// 인덱스 순서대로 SlotMachine에 들어갈 sprite 배열.
        /// </summary>
        public Sprite[] ItemSprites { get; init; }
        /// <summary>
        /// 정지 후 effectImage에 표시될 sprite 인덱스. ItemSprites 기준.
        /// </summary>
        public int ResultItemIndex { get; init; }
        /// <summary>
        /// 정지 후 표시될 텍스트. null이면 표시하지 않는다.
        /// </summary>
        public string ResultText { get; init; }
    }

    /// <summary>
    /// rank 단계 공개 시 (revealedRank, stepIndex, totalSteps) 전달.
    /// </summary>
    public event Action<Data.Rank, int, int> OnRankStepRevealed;

    public bool IsPresenting { get; private set; }

    /// <summary>
    /// Holds one Image per SlotMachine rect, in the same order, so OnItemPooled indices map
    /// directly.
    /// </summary>
    private Image[] _images;
    private SlotMachine _slotMachine;
    private Vector3 _originalRankImageScale;
    /// <summary>
    /// Null before the first PlayAsync, and while null, wrapped slots keep their current sprite.
    /// </summary>
    private Sprite[] _currentItemSprites;
    private string _pendingResultText;

    protected virtual void Awake()
    {
        // Requires a SlotMachine on this GameObject and an Image on each of its rects.
        _slotMachine = GetComponent<SlotMachine>();
        _images = new Image[_slotMachine.RectTransforms.Length];
        for (var i = 0; i < _slotMachine.RectTransforms.Length; i++)
        {
            _images[i] = _slotMachine.RectTransforms[i].GetComponent<Image>();
        }

        _originalRankImageScale = rankImage.transform.localScale;
        _slotMachine.OnItemPooled += OnSlotItemPooled;
    }

    private void OnSlotItemPooled(int index)
    {
        if (_currentItemSprites == null) return;

        // 인덱스 슬롯의 이미지만 랜덤으로 교체
        _images[index].sprite = _currentItemSprites.RandomPick();

        // Each refreshed slot pops from 80% to full size with an overshoot.
        _images[index].transform.localScale = Vector3.one * 0.8f;
        _images[index].transform.DOScale(1f, 0.2f).SetEase(Ease.OutBack);
    }

    public async UniTask PlayAsync(PresentationData data, CancellationToken token)
    {
        IsPresenting = true;
        _currentItemSprites = data.ItemSprites;
        _pendingResultText = data.ResultText;

        _slotMachine.Run();

        // Undoes the leftward shift that ExitAsync applies when result text is shown.
        var position = slotMachineTransform.localPosition;
        position.x = 0f;
        slotMachineTransform.localPosition = position;

        if (amountText != null)
            amountText.color = new Color(1f, 1f, 1f, 0f);

        // The main rank image starts invisible and the other two white. Each step below tints all
        // three.
        rankImage.color = new Color(1f, 1f, 1f, 0f);
        rankImage2.color = new Color(1f, 1f, 1f, 1f);
        rankImage3.color = new Color(1f, 1f, 1f, 1f);
        backdropAnimation.gameObject.SetActive(false);

        DOTween.Sequence()
            .Join(slotMachineTransform.DOAnchorPosY(0f, 0.3f).From(new Vector2(0f, -50f)).SetEase(Ease.OutBack))
            .Join(canvasGroup.DOFade(1f, 0.2f).From(0f));
        // Waits 400 ms of scaled time so the 0.3 s slide-in can finish. A cancelled token throws
        // OperationCanceledException here and at each later delay.
        await UniTask.Delay(400, DelayType.DeltaTime, PlayerLoopTiming.Update, token);

        for (var i = 0; i < data.RankSequence.Length; i++)
        {
            var revealedRank = data.RankSequence[i];
            var colorIndex = RankToColorIndex(revealedRank);
            OnRankStepRevealed?.Invoke(revealedRank, i, data.RankSequence.Length);

            var emission = particleSystem.emission;
            // The burst grows with the step: 3, 6 and 9 particles for steps 0, 1 and 2.
            emission.SetBurst(0, new ParticleSystem.Burst(0f, 3 * (i + 1)));
            particleSystem.Play();

            particleSystem.transform.position = rankImage.transform.position;

            DOTween.Sequence()
                .Append(rankImage.transform.DOScale(_originalRankImageScale * 1.3f, 0.1f))
                .Join(rankImage.transform.DOShakePosition(0.2f, 20, 40))
                .Append(rankImage.transform.DOScale(_originalRankImageScale, 0.2f).SetEase(Ease.OutBack));

            // Each tint flashes from white to the revealed rank's color over 0.3 s.
            rankImage.DOColor(colors[colorIndex], 0.3f).From(Color.white);
            rankImage2.DOColor(colors[colorIndex], 0.3f).From(Color.white);
            rankImage3.DOColor(colors[colorIndex], 0.3f).From(Color.white);
            // Throws ArgumentOutOfRangeException for any rank other than the three handled.
            UpdateParticlesByRank(revealedRank);

            backdropAnimation.DOComplete();
            // DOComplete finishes the previous backdrop tween. The backdrop stays hidden on step 0
            // and then loops faster each step: 3 s at step 1, 1 s at step 2 and 0.1 s after that.
            backdropAnimation.gameObject.SetActive(i != 0);
            backdropAnimation.duration = i switch
            {
                0 => 10f,
                1 => 3f,
                2 => 1f,
                _ => 0.1f
            };
            backdropAnimation.DOPlay();
            backdropImage.color = colors[colorIndex] * 1.5f;
            

            // Each step lasts 300 ms, so a three-rank sequence takes about 0.9 s after the intro.
            await UniTask.Delay(300, DelayType.DeltaTime, PlayerLoopTiming.Update, token);
        }

        // Stop restacks the rects, and slot 0 then shows the result sprite. ResultItemIndex must
        // lie within ItemSprites.
        _slotMachine.Stop();

        var resultSprite = data.ItemSprites[data.ResultItemIndex];
        _images[0].sprite = resultSprite;

        effectImage.sprite = resultSprite;

        DOTween.Sequence()
            .Join(effectImage.transform.DOScale(Vector3.one * 1.5f, 0.3f).From(Vector3.one))
            .Join(effectImage.DOFade(0f, 0.3f).From(1f));

        particleSystem.transform.position = effectImage.transform.position;
        var emissionFinal = particleSystem.emission;
        emissionFinal.SetBurst(0, new ParticleSystem.Burst(0f, 3 * data.RankSequence.Length));
        particleSystem.Play();

        // The text is set fully transparent in the final rank's color, and ExitAsync fades it in.
        if (!string.IsNullOrEmpty(data.ResultText) && amountText != null)
        {
            var finalColor = colors[RankToColorIndex(data.RankSequence[data.ResultRankIndex])];
            finalColor.a = 0f;
            amountText.color = finalColor;
            amountText.text = data.ResultText;
        }
    }

    /// <summary>
    /// Any rank not listed falls back to color 0.
    /// </summary>
    private static int RankToColorIndex(Data.Rank rank) => rank switch
    {
        Data.Rank.Common => 0,
        Data.Rank.Epic => 1,
        Data.Rank.Legendary => 2,
        _ => 0
    };

    private void UpdateParticlesByRank(Data.Rank rank)
    {
        var main = particleSystem.main;
        var emission = particleSystem.emission;

        switch (rank)
        {
            case Data.Rank.Common:
                main.startSize = 0.3f;
                main.startSpeed = 10f;
                emission.rateOverTime = 10f;
                break;

            case Data.Rank.Epic:
                main.startSize = 0.3f;
                main.startSpeed = 15f;
                emission.rateOverTime = 20f;
                break;

            case Data.Rank.Legendary:
                main.startSize = 0.5f;
                main.startSpeed = 20f;
                emission.rateOverTime = 30f;
                // Only Legendary sets startColor, so the gradient stays on the particle system for
                // any later Common or Epic step.
                main.startColor = new ParticleSystem.MinMaxGradient(colors[0], colors[2]);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(rank), rank, null);
        }
    }

    public async UniTask ExitAsync(CancellationToken token)
    {
        // Gives the stop effects 400 ms. Then, if PlayAsync stored text, the reel slides 30 units
        // left while the text fades and pops in.
        await UniTask.Delay(400, DelayType.DeltaTime, PlayerLoopTiming.Update, token);

        if (!string.IsNullOrEmpty(_pendingResultText) && amountText != null)
        {
            DOTween.Sequence()
                .Join(slotMachineTransform.DOAnchorPosX(-30f, 0.3f).SetEase(Ease.OutBack))
                .Join(amountText.DOFade(1f, 0.2f))
                .Join(amountText.transform.DOScale(1.2f, 0.2f).From(0.8f).SetEase(Ease.OutBack));
        }
        // The result stays on screen for 2 s before the panel drops away.
        await UniTask.Delay(2000, DelayType.DeltaTime, PlayerLoopTiming.Update, token);

        DOTween.Sequence()
            .Join(slotMachineTransform.DOAnchorPosY(-50f, 0.3f).SetEase(Ease.InBack))
            .Join(canvasGroup.DOFade(0f, 0.2f));

        if (amountText != null)
        {
            amountText.DOFade(0f, 0.2f);
        }

        // IsPresenting clears only after this 0.3 s slide-out, or when CancelPresentation runs.
        await UniTask.Delay(300, DelayType.DeltaTime, PlayerLoopTiming.Update, token);

        IsPresenting = false;
        _pendingResultText = null;
    }

    public void CancelPresentation()
    {
        // The reels stop whether or not a presentation is active. The hide tweens and state reset
        // below run only while IsPresenting is true.
        if (_slotMachine.IsRunning)
        {
            _slotMachine.Stop();
        }

        if (!IsPresenting) return;
        
        DOTween.Sequence()
            .Join(slotMachineTransform.DOAnchorPosY(-50f, 0.3f).SetEase(Ease.InBack))
            .Join(canvasGroup.DOFade(0f, 0.2f));

        if (amountText != null)
        {
            amountText.DOFade(0f, 0.2f);
            amountText.text = "";
        }

        IsPresenting = false;
        _pendingResultText = null;
    }
}
