/*
 * Fades a text in and out and counts its number up toward the running total of experience added to
 * it.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;

namespace UI.PlayerInfo
{
    public class ExpAmountText : MonoBehaviour
    {
        private TMP_Text _text;

        private int _textChangeAmount = 0;
        private int _changeAmount = 0;

        private Color _color;

        private void Awake()
        {
            _text = GetComponent<TMP_Text>();
            // The colour is cached with zero alpha, so Show always starts from transparent before
            // fading to full.
            _color = _text.color;
            _color.a = 0;
        }

        public void Show()
        {
            _text.color = _color;
            _text.DOFade(1, 0.3f);
        }

        public void Hide()
        {
            _text.DOFade(0, 0.3f);
            _text.rectTransform.DOAnchorPosX(-25, 0.3f);
        }

        public void OnExpAdded(int amount)
        {
            _changeAmount += amount;
            // Tweens the shown number from its current value to the new total over 0.5 s. For
            // example, +10 then +5 heads for 15 from wherever the first tween has reached.
            DOTween.To(() => _textChangeAmount, x =>
                {
                    _textChangeAmount = x;
                    UpdateText();
                }, _changeAmount, 0.5f)
                .SetTarget(_text);
        }

        private void UpdateText()
        {
            _text.text = _textChangeAmount > 0 ? $"+{_textChangeAmount}" : _textChangeAmount.ToString();
        }
    }
}
