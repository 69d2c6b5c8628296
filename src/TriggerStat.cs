/*
 * Toggles a stat panel from a button by animating its layout group's top padding between 20 and
 * 375. Clicks made during an animation are ignored, and each finished animation flips
 * _isTriggered.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class TriggerStat : MonoBehaviour
{
    [SerializeField] private Button triggerBtn;
    [SerializeField] private VerticalLayoutGroup statUI;
    [SerializeField] private Sprite[] btnImg;
    /// <summary>
    /// True makes the next click shrink the padding toward 20; false makes it grow toward 375.
    /// </summary>
    private bool _isTriggered = true;
    private bool _isAnimation;    
    private int _topPadding = 20;
    
    private void Start()
    {
        triggerBtn.onClick.AddListener(() =>
        {
            TriggerStatUI();
        });
    }

    private void TriggerStatUI()
    {
        if (!_isAnimation)
        {
            triggerBtn.image.sprite = _isTriggered ? btnImg[0] : btnImg[1];
            StartCoroutine(Timer());
        }
    }

    private IEnumerator Timer()
    {
        _isAnimation = true;
        var rectTransform = statUI.transform as RectTransform;
        // Starts from the current padding and steps by 5, rebuilding the layout at each step so
        // the change shows at once.
        _topPadding = statUI.padding.top;
        if (_isTriggered)
        {
            while (_topPadding > 20)
            {
                _topPadding -= 5;
                statUI.padding.top = _topPadding;
                LayoutRebuilder.ForceRebuildLayoutImmediate(rectTransform);
                // The tiny wait still resumes on a later frame, so a collapse from 375 to 20 takes
                // 71 steps of at least one frame each.
                yield return new WaitForSeconds(0.00001f);
            }
        }
        else
        {
            while (_topPadding < 375)
            {
                _topPadding += 5;
                // Expanded padding ends at the loop value, e.g. 375 leaves padding 375.
                statUI.padding.top = _topPadding;
                LayoutRebuilder.ForceRebuildLayoutImmediate(rectTransform);
                yield return new WaitForSeconds(0.00001f);
            }
        }
        _isTriggered = !_isTriggered;
        _isAnimation = false;
    }
}
