/*
 * Holds a dot's grid index and its Image. Initialize caches the Image, so it must run before
 * SetSprite.
 */
using UnityEngine;
using UnityEngine.UI;

public class IntroDot : MonoBehaviour
{
    private Image _image { get; set; }
    public Vector2Int Index { get; private set; }

    public void Initialize(Vector2Int index, Sprite sprite)
    {
        _image = GetComponent<Image>();
        Index = index;
        _image.sprite = sprite;
    }

    public void SetSprite(Sprite sprite)
    {
        _image.sprite = sprite;
    }
}
