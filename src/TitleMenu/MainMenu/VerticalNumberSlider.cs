/*
 * A single-digit picker from 0 to 9 that wraps around, shown in a text field and stepped by
 * vertical navigation input while its SelectableProxy reports hover. The hover state also recolors
 * every highlight graphic.
 */
using R3;
using UnityEngine;
using UnityEngine.UI;

namespace TitleMenu.MainMenu
{
    [RequireComponent(typeof(SelectableProxy))]
    public class VerticalNumberSlider : MonoBehaviour
    {
        private const byte MaxValue = 9;

        public SerializableReactiveProperty<byte> value = new SerializableReactiveProperty<byte>(0);

        [SerializeField] private TMPro.TMP_Text displayText;
        [SerializeField] private Graphic[] highlightGraphics;
        [SerializeField] private Color highlightColor;
        [SerializeField] private Color defaultColor;

        private SelectableProxy _selectableProxy;
        private ReadOnlyReactiveProperty<bool> _isHovered;

        private void Awake()
        {
            _selectableProxy = GetComponent<SelectableProxy>();
        }

        private void Start()
        {
            _isHovered = _selectableProxy.IsHovered;
            if (_isHovered is null)
            {
                Debug.LogError("IsHovered is null");
                return;
            }

            // Passing this as state lets the callback read the colors and graphics without
            // capturing a closure.
            _isHovered.Subscribe(this, (isHovered, state) =>
            {
                foreach (Graphic graphic in state.highlightGraphics)
                {
                    graphic.color = isHovered
                        ? state.highlightColor
                        : state.defaultColor;
                }
            });

            value.Select(x => x.ToString()).SubscribeToText(displayText);
        }

        public void Increment()
        {
            // Wraps at the top: 9 becomes (9 + 1) % 10 = 0.
            value.Value = (byte)((value.Value + 1) % (MaxValue + 1));
        }

        public void Decrement()
        {
            // Adding 10 before the modulo keeps the int non-negative: 0 becomes (0 - 1 + 10) % 10
            // = 9.
            value.Value = (byte)((value.Value - 1 + (MaxValue + 1)) % (MaxValue + 1));
        }

        private void Update()
        {
            if (!_isHovered.CurrentValue)
            {
                return;
            }

            // Only the frame a press starts counts, so holding the input does not repeat.
            if (!Controls.Instance.UI.Navigate.WasPressedThisFrame())
            {
                return;
            }

            float y = Controls.Instance.UI.Navigate.ReadValue<Vector2>().y;
            // Up increments and down decrements; a purely horizontal press (y == 0) changes
            // nothing.
            switch (y)
            {
                case > 0:
                    Increment();
                    break;
                case < 0:
                    Decrement();
                    break;
            }
        }
    }
}
