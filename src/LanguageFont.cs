/*
 * Keeps the attached TMP_Text's font in step with the current language by asking FontManager for a
 * replacement whenever the language observable emits.
 */
using R3;
using TMPro;
using UnityEngine;

public class LanguageFont : MonoBehaviour
{
    private TMP_Text _text;

    private void Awake()
    {
        _text = GetComponent<TMP_Text>();

        LanguageManager.ObservableLanguage.Subscribe(this, static (_, state) =>
        {
            if (state._text.font == FontManager.GetFont(state._text.font))
            {
                return;
            }

            state._text.font = FontManager.GetFont(state._text.font);
        }).AddTo(this);
    }
}
