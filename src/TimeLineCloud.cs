/*
 * Caches every Image on this object and its children in Awake, then SetColor tints all of them
 * with one color.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class TimeLineCloud : MonoBehaviour
{
    List<Image> _images = new List<Image>();

    private void Awake()
    {
        // Without the include-inactive flag, Images on inactive children are not collected.
        _images = GetComponentsInChildren<Image>().ToList();
    }
    
    public void SetColor(Color changeColor)
    {
        _images.ForEach(image =>
        {
            image.color = changeColor;
        });
    }
}
