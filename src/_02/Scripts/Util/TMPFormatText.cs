using TMPro;
using UnityEngine;

namespace _02.Scripts.Util
{
    /// <summary>
    /// A UI text shown through a format: ChangeText fills the format's {0}, {1}, ... with the values.
    /// </summary>
    public class TMPFormatText : TextMeshProUGUI
    {
        [SerializeField] private string format = "{0}";

        public void ChangeText(params object[] values) => text = string.Format(format, values);
    }
}
