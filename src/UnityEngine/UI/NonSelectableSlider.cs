/*
 * Draws a horizontal bar whose fill image is as wide as the slider times value over maxValue, with
 * no selection or input handling. The fill is pinned to the left edge in Awake or OnValidate, so
 * changing its width only grows it to the right. Setting value or maxValue calls Rebuild directly
 * to resize the fill. ExecuteAlways and OnValidate let edits made in the editor show outside play
 * mode.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    /// <summary>
    /// 선택 불가능한 Slider 컴포넌트
    /// 아이템 체력바 등에 사용됩니다.
    /// </summary>
    [ExecuteAlways]
    [RequireComponent(typeof(RectTransform))]
    public class NonSelectableSlider : MonoBehaviour, ICanvasElement
    {
        [SerializeField]
        private Image fillImage;
        
        [SerializeField]
        private float _maxValue = 1f;
        [SerializeField]
        private float _value = 0f;
        
        /// <summary>
        /// The setters do not clamp. Rebuild clamps the ratio instead, so a value above maxValue
        /// shows a full bar.
        /// </summary>
        public float maxValue 
        { 
            get => _maxValue;
            set 
            {
                _maxValue = value; 
                Rebuild(CanvasUpdate.PostLayout);
            }
        }
        
        public float value 
        { 
            get => _value;
            set 
            {
                _value = value;
                Rebuild(CanvasUpdate.PostLayout);
            }
        }
        
        private void Awake()
        {
            // 기본값 설정
            if (_maxValue <= 0) _maxValue = 1f;
            // The clamp runs after the max fix, so a value of 5 with a max of 0 becomes 1.
            _value = Mathf.Clamp(_value, 0f, _maxValue);

            // fillImage 할당 확인
            if (fillImage == null)
            {
                Debug.LogWarning("NonSelectableSlider에 fillImage 참조가 없습니다.", this);
                return;
            }
            
            // FillImage 설정
            SetupFillRectTransform();
        }

        private void Start()
        {
            Rebuild(CanvasUpdate.PostLayout);
        }
        
        private void SetupFillRectTransform()
        {
            if (fillImage != null)
            {
                // fillImage를 수평만 사용하는 방식으로 설정
                fillImage.type = Image.Type.Simple;
                // With both x anchors at 0, the rect's width is sizeDelta.x alone, which Rebuild
                // relies on.
                RectTransform fillRect = fillImage.rectTransform;
                
                // 앵커를 좌측 중앙으로 설정하여 우측으로만 늘어나도록 함
                fillRect.anchorMin = new Vector2(0f, fillRect.anchorMin.y);
                fillRect.anchorMax = new Vector2(0f, fillRect.anchorMax.y);
                fillRect.pivot = new Vector2(0f, fillRect.pivot.y);
                
                // 초기 위치를 좌측에 맞춤
                Vector2 anchoredPos = fillRect.anchoredPosition;
                anchoredPos.x = 0f;
                fillRect.anchoredPosition = anchoredPos;
            }
        }
        
        public void Rebuild(CanvasUpdate executing)
        {
            // Runs only in the PostLayout phase, with a fill image and a positive max, so the
            // division below is never by zero.
            if (executing != CanvasUpdate.PostLayout || fillImage == null || _maxValue <= 0f)
                return;
            
            // 값에 따른 fill 계산
            float fillRatio = Mathf.Clamp01(_value / _maxValue);
            
            // fillImage의 width를 조정하여 채우기 효과 구현
            float sliderWidth = ((RectTransform)transform).rect.width;
            RectTransform fillRect = fillImage.rectTransform;
            
            // width를 직접 조정
            float newWidth = sliderWidth * fillRatio;
            // A 200-wide slider with value 30 and max 120 has a ratio of 0.25 and gets a 50-wide
            // fill.
            Vector2 sizeDelta = fillRect.sizeDelta;
            sizeDelta.x = newWidth;
            fillRect.sizeDelta = sizeDelta;
        }
        
        public void LayoutComplete() { }
        public void GraphicUpdateComplete() { }
        
        public bool IsDestroyed() 
        { 
            // Unity's overloaded equality reports destroyed objects as null, so this check catches
            // a destroyed component.
            return this == null || gameObject == null;
        }
        
        private void OnValidate()
        {
            // The small floor keeps the max positive, so Rebuild does not skip and the clamp range
            // stays valid.
            _maxValue = Mathf.Max(0.0001f, _maxValue);
            _value = Mathf.Clamp(_value, 0f, _maxValue);
            
            if (fillImage != null)
            {
                SetupFillRectTransform();
                Rebuild(CanvasUpdate.PostLayout);
            }
        }
        
        Transform ICanvasElement.transform => transform;
    }
}
