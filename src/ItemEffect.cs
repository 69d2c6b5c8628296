using UnityEngine;

/// <summary>
/// On an effect that shows pieces of an item (crumbs when it is eaten, shards when it breaks):
/// Initialize gives the effect's sprites the item's sprite.
/// </summary>
public class ItemEffect : MonoBehaviour
{
    [SerializeField] private SpriteRenderer[] spriteRenderers;

    public void Initialize(Item item)
    {
        if (!item || !item.ItemSprite) return;
        foreach (var spriteRenderer in spriteRenderers)
            if (spriteRenderer) spriteRenderer.sprite = item.ItemSprite.sprite;
    }
}
