/*
 * Wraps a TMP_Text so callers set its text with a fixed prefix and suffix from serialized fields,
 * or set its colour.
 */
using TMPro;
using UnityEngine;

[RequireComponent(typeof(TMP_Text))]
public class UpdatableText : MonoBehaviour
{
    public TMP_Text Text { get; private set; }
    [SerializeField] private string pretendWord;
    [SerializeField] private string appendWord;

    private void Awake()
    {
        Text = GetComponent<TMP_Text>();
    }

    public void UpdateText(in string text)
    {
        // Fetches the component if UpdateText runs before Awake.
        if (Text == null)
        {
            Text = GetComponent<TMP_Text>();
        }
        
        Text.text = pretendWord + text + appendWord;
    }

    public void SetColor(in Color color)
    {
        Text.color = color;
    }
}
