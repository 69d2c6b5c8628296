/*
 * Fills the TMP_Text on the same GameObject from a format string and a list of float values, so
 * Awake must run before UpdateUI.
 */
using System.Collections.Generic;
using TMPro;
using ZLinq;
using UnityEngine;

namespace _02.Scripts.UI.TraitContainer
{
    public class TraitDescriptionText : MonoBehaviour
    {
        private TMP_Text _text;

        private void Awake()
        {
            _text = GetComponent<TMP_Text>();
        }

        private string ApplyParameters(string text, IEnumerable<float> parameters)
        {
            // The floats are boxed so they fill {0}, {1} in order: "Deal {0}" with [12.5] gives
            // "Deal 12.5", and too few values throw a FormatException.
            return string.Format(text, parameters.Cast<object>().ToArray());
        }

        public void UpdateUI(string text, IEnumerable<float> parameters)
        {
            _text.text = ApplyParameters(text, parameters);
        }
    }
}
