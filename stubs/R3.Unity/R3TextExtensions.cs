// Stand-in for R3's Unity text bindings: SubscribeToText on TMP_Text.
using System;
using TMPro;

namespace R3
{
    /// <summary>
    /// Writes each emitted value into TMP_Text.text, either as given, through ToString or through a
    /// selector.
    /// </summary>
    public static class UnityUIComponentExtensions
    {
        public static IDisposable SubscribeToText(this Observable<string> source, TMP_Text text) => source.Subscribe(text, (x, t) => t.text = x);
        public static IDisposable SubscribeToText<T>(this Observable<T> source, TMP_Text text) => source.Subscribe(text, (x, t) => t.text = x?.ToString());
        public static IDisposable SubscribeToText<T>(this Observable<T> source, TMP_Text text, Func<T, string> selector) => source.Subscribe((text, selector), (x, s) => s.text.text = s.selector(x));
    }
}
