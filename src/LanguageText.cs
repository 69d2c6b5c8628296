using R3;
using TMPro;
using UnityEngine;

/// <summary>
/// Shows the text of a language key on the TMP text beside it, formatted with the parameters given,
/// and shows it again whenever the language changes.
/// </summary>
public class LanguageText : MonoBehaviour
{
    [SerializeField] private string key;
    private object[] _params;
    private TMP_Text _target;

    public TMP_Text Target => _target ? _target : _target = GetComponent<TMP_Text>();

    public string Key
    {
        get => key;
        set
        {
            key = value;
            Refresh();
        }
    }

    public Color TextColor
    {
        get => Target.color;
        set => Target.color = value;
    }

    public TMP_FontAsset TextFont
    {
        get => Target.font;
        set => Target.font = value;
    }

    private void Awake() => LanguageManager.ObservableLanguage.Subscribe(this, static (_, x) => x.Refresh()).AddTo(this);

    public void SetKey(string newKey) => Key = newKey;

    public void SetParam(params object[] parameters)
    {
        _params = parameters;
        Refresh();
    }

    private void Refresh()
    {
        if (!Target) return;
        var text = LanguageManager.Text(key);
        Target.text = _params is { Length: > 0 } ? string.Format(text, _params) : text;
    }
}
