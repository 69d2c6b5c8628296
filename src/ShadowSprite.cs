/*
 * Places a shadow at the ground height of the Root found by FindShadowRoot, beneath its parent,
 * fading and shrinking it as the parent rises. In play mode it runs from CustomGameLoop's late
 * network update, and in edit mode from Update, since ExecuteAlways keeps it running in the
 * editor. Reparenting snaps it into place at once.
 */
using _02.Scripts;
using UnityEngine;

[ExecuteAlways]
public class ShadowSprite : ShadowRoot
{
    [SerializeField] private Vector3 offset;
    [SerializeField] private Transform parentTransform;
    [SerializeField] private bool canRotate;
    [SerializeField] private bool _applyShadowScale;
    [SerializeField] private bool _applyShadowColor;
    [SerializeField] private Vector3 originalScale = Vector3.one;
    private void Awake()
    {
        Init();
    }

    private void OnEnable()
    {
        CustomGameLoop.OnLateNetworkUpdate += LateNetworkUpdate;
    }

    private void OnDisable()
    {
        CustomGameLoop.OnLateNetworkUpdate -= LateNetworkUpdate;
    }

    private void Init()
    {
        // For an object with no parent, transform.parent is null, so the shadow then tracks its
        // own transform.
        parentTransform = transform.parent ?? transform;
        var sr = GetComponent<SpriteRenderer>() ?? GetComponentInChildren<SpriteRenderer>();
        if (sr != null && _applyShadowColor) sr.color = new Color(0, 0, 0, 0.25f);
    }

    private void Update()
    {
        if(!Application.isPlaying) LateNetworkUpdate();
    }
    
    private void LateNetworkUpdate()
    {
       if(Root == null) FindShadowRoot();
       if(!Root) return;
        if (!parentTransform) Init();
        
        parentTransform.GetPositionAndRotation(out var pos, out var rot);
        // y is the parent's height above the ground line; for y = 5, alpha is (1 - 0.5) * 0.3 =
        // 0.15 and the scale factor is 0.75, and from y = 10 alpha is zero while scale reaches
        // zero only at y = 20.
        var y = Mathf.Abs(parentTransform.position.y - (Root.transform.position.y + Root.Offset.y));
        float alpha = Mathf.Clamp01(1f - y / 10f) * 0.3f;
        var scaleFactor = Mathf.Clamp01(1f - y / 20f);
        
        // Apply transparency to the sprite
        var sr = GetComponent<SpriteRenderer>() ?? GetComponentInChildren<SpriteRenderer>();
        if (sr != null && _applyShadowColor) sr.color = new Color(0, 0, 0, alpha);
        
        pos.y = Root.transform.position.y + Root.Offset.y;
        var trm = transform;
        var adjustedOffset = offset;
        // A negative world X scale means the object is flipped, so the horizontal offset is
        // mirrored to keep the shadow on the same visual side.
        adjustedOffset.x *= trm.lossyScale.x < 0 ? -1 : 1;
        trm.SetPositionAndRotation(pos + adjustedOffset, canRotate ? rot : Quaternion.identity);
        if(_applyShadowScale) trm.localScale = new Vector3(originalScale.x, originalScale.y, originalScale.z) * scaleFactor;
        
        // Draws the root's offset from the parent position in the Scene view, for debugging only.
        Debug.DrawLine(pos, pos + Root.Offset, Color.red);
    }

    private void OnTransformParentChanged()
    {
        FindShadowRoot();
        if (!Root) return;
        if (!parentTransform) Init();
        parentTransform.GetPositionAndRotation(out var pos, out var rot);
        pos.y = Root.transform.position.y + Root.Offset.y;
        var trm = transform;
        // Here the whole offset vector is negated for a flipped object, not only its X component
        // as in the update path.
        trm.SetPositionAndRotation(pos + offset * (trm.lossyScale.x < 0 ? -1 : 1), canRotate ? rot : Quaternion.identity);
    }
}
