/*
 * A pooled floating-text component that registers itself with DisplayTextUtility while enabled, so
 * all live texts can be released together. Initialize copies a DisplayTextData onto the TMP text:
 * parent, position, color, size and corner gradient. It can also spawn a pooled effect at the
 * text. Release hands the object back to the pool unless it is already there.
 */
using UnityEngine;
using TMPro;

public class DisplayText : MonoBehaviour
{
    public TMP_Text Text { get; private set; }

    private void Awake()
    {
        // The component is cached once, so Initialize relies on a TMP_Text sitting on this same
        // object.
        Text = GetComponent<TMP_Text>();    
    }

    private void OnEnable()
    {
        DisplayTextUtility.RegisterDisplayText(this);
    }

    private void OnDisable()
    {
        DisplayTextUtility.UnregisterDisplayText(this);
    }

    [JetBrains.Annotations.Pure]
    public static string GetSpriteText(SpriteType spriteType)
    {
        return $"<sprite name={spriteType}>";
    }

    public void Initialize(DisplayTextData displayTextData, Transform parentObject = null)
    {
        // A null parent falls back to the shared canvas that DisplayTextUtility finds in the
        // scene.
        Transform parent = parentObject ? parentObject : DisplayTextUtility.DisplayTextCanvas.transform;
         
        transform.SetParent(parent, false);
        transform.localPosition = Vector3.zero;
        transform.localScale = Vector3.one;
        Text.text = displayTextData.text;
        Text.color = displayTextData.color;
        // The size is the base size plus textValue; for example, 20 plus 4.5 gives 24.5.
        Text.fontSize = displayTextData.fontSize + displayTextData.textValue;

        var colorGradient = Text.colorGradient;
        // Color.clear is treated as unset, so that corner becomes white; a fully transparent
        // corner can't be requested this way.
        colorGradient.topLeft = displayTextData.topLeftColor != Color.clear ? displayTextData.topLeftColor : Color.white;
        colorGradient.topRight = displayTextData.topRightColor != Color.clear ? displayTextData.topRightColor : Color.white;
        colorGradient.bottomLeft = displayTextData.bottomLeftColor != Color.clear ? displayTextData.bottomLeftColor : Color.white;
        colorGradient.bottomRight = displayTextData.bottomRightColor != Color.clear ? displayTextData.bottomRightColor : Color.white;
        // The gradient was edited as a copy, so it has to be assigned back before the change takes
        // effect.
        Text.colorGradient = colorGradient;

        if (displayTextData.isLocalPosition)
        {
            transform.localPosition = displayTextData.position;
        }
        else
        {
            transform.position = displayTextData.position;
        }
        
        // Depth is forced to 1 after either placement path, so any z in the data is overwritten.
        transform.SetPosZ(1f);

        if (!string.IsNullOrEmpty(displayTextData.effectLocation))
        {
            // The effect resource is cached per location string and spawned at the text's final
            // world position.
            PoolManager.Get<Effect>(DisplayTextUtility.GetTextEffect(displayTextData.effectLocation).Value, transform.position);
        }
    }

    public void Release()
    {
        // This guard makes a second release a no-op, for example when an animation sequence and
        // the builder's final Release both run.
        if (PoolManager.IsPooled(gameObject))
        {
            return;
        }
        PoolManager.Release(gameObject);
    }
}
