/*
 * Shows mining progress as an image fill and carries an in-range flag.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class OreMinningUI : MonoBehaviour
{
    public bool IsEnterInOreRadius { get; set; }

    [SerializeField]
    private Image _fillLineImage;

    public void Fill(float percent)
    {
        _fillLineImage.fillAmount = percent;
    }
}
