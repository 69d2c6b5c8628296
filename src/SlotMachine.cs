/*
 * Scrolls a column of UI rects down each frame at cycleVelocity units per second. When a rect
 * falls one height below the origin, it is moved up two heights and OnItemPooled reports its index
 * so a listener can swap the sprite. Run and Stop set the speed, and Stop also restacks the rects.
 */
using System;
using DG.Tweening;
using R3;
using UnityEngine;

public class SlotMachine : MonoBehaviour
{
    [SerializeField] private float cycleVelocity = 100f;

    [SerializeField] private RectTransform[] rectTransforms;

    public RectTransform[] RectTransforms => rectTransforms;
    /// <summary>
    /// Running means only that the speed is nonzero. The serialized default of 100 keeps the reels
    /// scrolling from the first frame until Stop.
    /// </summary>
    public bool IsRunning => cycleVelocity != 0f;

    private Vector2 _initialRectSize;
    private Vector2 _moveDirection;

    /// <summary>
    /// 인덱스 슬롯을 새 아이템으로 교체해야 할 때 호출. 외부에서 sprite를 바꾼다.
    /// </summary>
    public event Action<int> OnItemPooled;

    private void Start()
    {
        InitializeStatMachine();
    }

    private void Update()
    {
        CycleStats();
    }

    public void Run()
    {
        cycleVelocity = 2000f;
    }

    public void Stop()
    {
        cycleVelocity = 0f;
        ResetStatMachine();
    }

    private void ResetStatMachine()
    {
        for (var i = 0; i < rectTransforms.Length; i++)
        {
            var rectTransform = rectTransforms[i];

            if (rectTransform == null) continue;

            // Rect i sits at y = i × height, e.g. 0 and 100 for two rects 100 high.
            rectTransform.anchoredPosition = Vector2.zero + Vector2.up * (_initialRectSize.y * i);
        }
    }

    private void InitializeStatMachine()
    {
        // Reads the first rect's height once, and every rect is treated as that height. An empty
        // array fails here.
        _initialRectSize = rectTransforms[0].sizeDelta;
        _moveDirection = Vector2.down;
    }

    private void CycleStats()
    {
        for (var i = 0; i < rectTransforms.Length; i++)
        {
            var rectTransform = rectTransforms[i];
            rectTransform.anchoredPosition += _moveDirection * (cycleVelocity * Time.deltaTime);
            if (rectTransform.anchoredPosition.y <= -_initialRectSize.y)
            {
                // Example with height 100: a rect reaching y = -100 jumps to y = 100, just above
                // the other rect of a two-rect loop.
                rectTransform.anchoredPosition += Vector2.up * (_initialRectSize.y * 2f);
                OnItemPooled?.Invoke(i);
            }
        }
    }
}
