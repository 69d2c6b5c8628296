using TMPro;
using UnityEngine;
public class NonFlippableText : MonoBehaviour
{
    [SerializeField]
    private TMP_Text text;
    protected void Update()
    {
        // Keeps text from flipping and scaling with enemy.
        text.transform.localScale = transform.lossyScale;
    }
}
