/*
 * One digit slot shows a previous and a current value, each written to two labels. An animator
 * moves the slot from the previous value to the current one.
 */
using TMPro;
using UnityEngine;

public class NumberTextHolder : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI _prevNumberText;
    [SerializeField]
    private TextMeshProUGUI _prevNumberText2;
    [SerializeField]
    private TextMeshProUGUI _numberText;
    [SerializeField]
    private TextMeshProUGUI _numberText2;

    [SerializeField]
    private Animator _numberAnimator;

    /// <summary>
    /// The trigger names are hashed once, so SetTrigger avoids a string lookup on every call.
    /// </summary>
    private static readonly int GoHash = Animator.StringToHash("Go");
    private static readonly int ResetHash = Animator.StringToHash("Reset");

    /// <summary>
    /// 숫자 텍스트를 초기화
    /// </summary>
    public void ResetNumberText()
    {
        _prevNumberText.text = string.Empty;
        _prevNumberText2.text = string.Empty;
        _numberText.text = string.Empty;
        _numberText2.text = string.Empty;
        // Clearing the labels alone would leave the animator in its last state, so Reset also
        // rewinds it.
        _numberAnimator.SetTrigger(ResetHash);
    }

    /// <summary>
    /// NumberAnimator의 슬라이드 애니메이션을 초기 상태로 되돌린다.
    /// </summary>
    public void ResetAnimation()
    {
        _numberAnimator.SetTrigger(ResetHash);
    }

    /// <summary>
    /// 현재 숫자 텍스트를 이전 숫자 텍스트로 복사
    /// </summary>
    public void SetPrevNumberText()
    {
        _prevNumberText.text = _numberText.text;
        _prevNumberText2.text = _numberText2.text;
    }

    /// <summary>
    /// 숫자 텍스트를 변경
    /// </summary>
    /// <param name="number">바뀔 숫자</param>
    public void SetNumberText(int number)
    {
        // Only this overload fires Go, so only number changes animate. The char overload writes
        // the same symbol to both the previous and current labels without a trigger, so a minus
        // sign appears with no movement.
        _numberText.text = number.ToString();
        _numberText2.text = number.ToString();

        _numberAnimator.SetTrigger(GoHash);
    }

    public void SetNumberText(char character)
    {
        _prevNumberText.text = character.ToString();
        _prevNumberText2.text = character.ToString();

        _numberText.text = character.ToString();
        _numberText2.text = character.ToString();
    }
}
