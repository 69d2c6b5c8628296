/*
 * Plays a break effect and sound for an item and, on the server, can remove the item. OnBreak is
 * the entry point: it records who broke the item, then runs the effect at the item's sprite
 * position. Subclasses extend OnBreak.
 */
using Data.Items;
using CyvaVan.Data;
using Mirror;
using UnityEngine;

public class BreakHandle : ItemEventBehaviour, IWithData<Break>
{
    [SerializeField] private bool isDestroyOnBreak = true;

    public Break Data { get; set; }

    public Entity Breaker { get; set; }

    private void BreakEffect(Vector3 position)
    {
        // Without Data nothing happens at all, including the removal of the item at the end.
        if (Data == null)
            return;
        if (Data.EffectPrefab.Value != null)
        {
            var effect = EffectManager.Instance.CreateEffect(Data.EffectPrefab.Value, position, Quaternion.identity,
                Data.EffectColor);
            effect.transform.localScale = Vector3.one * Data.EffectScale;
            if (effect.ItemEffect != null)
                effect.ItemEffect.Initialize(Item);
        }

        // The sound plays at this object's own position, not at the position passed in for the
        // visual effect.
        if (Data.Sound != SoundEnum.None)
            SoundManager.Instance.PlaySound(new SoundData
            {
                SoundEnum = Data.Sound,
                Position = transform.position,
                Volume = 1f,
                MinDistance = 0.5f
            });
        if (NetworkServer.active)
            if (isDestroyOnBreak)
                Item.Remove();
    }

    public virtual void OnBreak(AttackEvent attackEvent)
    {
        // Breaker is set before the effect runs, so overrides and sibling components can read who
        // broke the item.
        Breaker = attackEvent.attacker;
        BreakEffect(Item.itemSpriteTransform.position);
    }
}
