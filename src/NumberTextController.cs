using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;

public class NumberTextController : CinematicUI
{
    [SerializeField]
    private NumberTextHolder _numberTextHolderPrefab;

    [SerializeField]
    private float SetAndWaitTime = 0.3f;

    [SerializeField]
    private float NumberTextMoveTime = 0.1f;

    [SerializeField]
    private float targetAlpha = 0.3f;

    /// <summary>
    /// Spawn된 NumberTextHolder (자리수에 맞게 Spawn)
    /// </summary>
    private List<NumberTextHolder> _numberTextHolders = new List<NumberTextHolder>();

    private int _currentNumber;

    private int _previousNumber = -1;
    private CanvasGroup _canvasGroup;

    private void Awake()
    {
        _canvasGroup = GetComponent<CanvasGroup>();
        SetNumberAsync(0, true).Forget();
    }

    private void OnDestroy()
    {
        _canvasGroup.DOKill();
    }

    public override void ShowCinematicCanvas()
    {
        ResetAnimation();

        base.ShowCinematicCanvas();
        _canvasGroup.DOFade(targetAlpha, 0.25f).SetEase(Ease.OutCubic).SetLink(gameObject);
    }

    public override void HideCinematicCanvas()
    {
        base.HideCinematicCanvas();
        _canvasGroup.DOFade(0, 0.25f).SetEase(Ease.OutCubic).SetLink(gameObject);
    }

    /// <summary>
    /// 숫자 텍스트를 초기화한다.
    /// </summary>
    public void ResetNumberText()
    {
        foreach (var number in _numberTextHolders)
        {
            number.ResetNumberText();
        }
    }

    public void ResetAnimation()
    {
        foreach (var number in _numberTextHolders)
        {
            number.SetPrevNumberText();
            number.ResetAnimation();
        }
    }


    /// <summary>
    /// 숫자 텍스트를 변경
    /// </summary>
    /// <param name="endNumber">바뀔 숫자</param>
    public void SetNumber(int endNumber)
    {
        SetNumberAsync(endNumber).Forget();
    }

    /// <summary>
    /// 숫자 텍스트를 변경
    /// </summary>
    /// <param name="endNumber">바뀔 숫자</param>
    /// <param name="isImmediate">애니메이션 없이 즉시 변경할지 여부</param>
    private async UniTask SetNumberAsync(int endNumber, bool isImmediate = false)
    {
        var previousStr = _previousNumber.ToString();
        var currentStr = endNumber.ToString();

        if (_previousNumber == -1)
        {
            previousStr = "\0";
        }

        int requiredCount = currentStr.Length + 1; // 자릿수에 필요한 오브젝트 개수

        // 부족하면 생성
        while (_numberTextHolders.Count < requiredCount)
        {
            var newHolder = Instantiate(_numberTextHolderPrefab, _numberTextHolderPrefab.transform.parent);
            newHolder.transform.SetAsFirstSibling();
            _numberTextHolders.Insert(0, newHolder);
        }

        _numberTextHolders[currentStr.Length].SetNumberText('F');
        _numberTextHolders[currentStr.Length].gameObject.SetActive(true);

        for (int i = requiredCount; i < _numberTextHolders.Count; i++)
        {
            _numberTextHolders[i].gameObject.SetActive(false);
        }

        // '자리수가 증가했는지' 여부 판단
        bool digitCountIncreased = currentStr.Length > previousStr.Length;

        // 자리수를 기준으로 오른쪽→왼쪽으로 비교
        for (int i = currentStr.Length - 1; i >= 0; i--)
        {
            // previousStr에 i자리가 없으면 '0'으로 간주
            var prevDigit = (i < previousStr.Length) ? previousStr[i] : '0';
            var currentDigit = currentStr[i];

            // 필요한 자리수만 활성화, 나머지는 비활성화(예: '9'에서 '-9'로 커졌을 때, TextHolder를 2개 사용해야 함)
            _numberTextHolders[i].gameObject.SetActive(i < requiredCount);

            if (digitCountIncreased || prevDigit != currentDigit)
            {
                if (currentDigit == '-')
                    _numberTextHolders[i].SetNumberText(currentDigit);
                else
                    _numberTextHolders[i].SetNumberText(int.Parse(currentDigit.ToString()));

                // 한 자리씩 텍스트를 바꾸는 연출 딜레이 (연출을 선택적으로 넣을 수 있게 bool 사용)
                if (!isImmediate)
                {
                    await UniTask.WaitForSeconds(NumberTextMoveTime);
                }
            }
        }

        _previousNumber = endNumber; // 이전 숫자 갱신
    }

    public override ICinematicUI.CinematicUIType GetCinematicUIType()
    {
        return ICinematicUI.CinematicUIType.CutScene;
    }
}
