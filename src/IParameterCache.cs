/*
 * Formats a string into a TextMeshPro text component through one Format call.
 */
using TMPro;

public interface IParameterCache
{
    void Format(TMP_Text target, string text);
}
