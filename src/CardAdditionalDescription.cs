/*
 * Turns a child TextMeshProUGUI into a card note. Its editor text is kept as a template, and the
 * index, color, name and description brace placeholders are filled from a sheet. Alternatively, a
 * plain string replaces the text outright.
 */
using TMPro;
using UnityEngine;

public class CardAdditionalDescription : MonoBehaviour
{
    private TextMeshProUGUI _textMeshProUgui;
    private string _formatText;

    private string description;

    private void Awake()
    {
       _textMeshProUgui = GetComponentInChildren<TextMeshProUGUI>();
       // Captured once, so repeated Initialize calls always start from the untouched template
       // rather than already-filled text.
       _formatText = _textMeshProUgui.text;
    }
    
    public void Initialize(CardAdditionalDescSheet cardAdditionalDescSheet, int index)
    {
        var color = cardAdditionalDescSheet.descColor;
        var name = cardAdditionalDescSheet.descName;
        var desc = cardAdditionalDescSheet.description;
        
        _textMeshProUgui.text = _formatText.ReplaceBraceText("index", index.ToString()).ReplaceBraceText("color", color).ReplaceBraceText("name", name).ReplaceBraceText("description", desc);
    }
    public void Initialize(string desc)
    {
        _textMeshProUgui.text = desc;
    }
}
