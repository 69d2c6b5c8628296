/*
 * Drives a radial countdown display from a reactive 0–1 value. Each change sets the image fill and
 * turns the ticker clockwise by the same fraction of a full turn.
 */
using System;
using Cysharp.Threading.Tasks;
using Data.Items;
using Mirror;
using R3;
using UnityEngine;
using Utils;

namespace Prototype.Boss.BomberBoss
{
    public class BomberBombTimer : MonoBehaviour
    {
        [SerializeField] private UnityEngine.UI.Image fillImage;
        [SerializeField] private Transform tickerTransform;
        [SerializeField] public R3.SerializableReactiveProperty<float> value = new(0);

        private void Awake()
        {
            value.Subscribe(OnValueChanged).AddTo(this);
        }

        private void OnValueChanged(float newValue)
        {
            fillImage.fillAmount = newValue;

            // At 0.25 the angle is -90, a quarter turn clockwise. Mathf.Lerp clamps its input, so
            // values outside 0–1 stop at 0 or -360.
            var angle = Mathf.Lerp(0f, -360f, newValue);
            tickerTransform.localRotation = Quaternion.Euler(0f, 0f, angle);
        }
    }
}
