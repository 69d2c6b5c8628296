/*
 * Networked item that shows a sprite matching the highest rank among its traits and copies that
 * sprite to a player's eat sprite. A trait change picks the highest trait rank, finds the matching
 * rank sprite and, if a player holds the item, updates that player's eat sprite on the running
 * machine only. A pickup by a player instead sends a client RPC, so each client updates the eat
 * sprite from its own item sprite.
 */
using System;
using Mirror;
using Traits;
using UnityEngine;

[RequireComponent(typeof(Item))]
public class LightMatterItem : NetworkBehaviour, IPoolDespawn
{
    [System.Serializable]
    public struct RankSprite
    {
        public Data.Rank rank;
        public Sprite sprite;
    }

    [SerializeField] private RankSprite[] rankSprites;

    private Item _item;

    private void Awake()
    {
        _item = GetComponent<Item>();
        // Subscribed once in Awake, so the trait handler stays subscribed across pool reuse;
        // the pickup handler, which OnDespawned removes, is added in OnEnable.
        _item.OnTraitChanged += OnTraitChanged;
    }

    private void OnEnable()
    {
        if (_item != null)
        {
            // Removing before adding keeps one subscription even if OnEnable runs twice without a
            // despawn between.
            _item.OnPickupEvent -= OnHold;
            _item.OnPickupEvent += OnHold;
        }
    }

    private void OnHold(object sender, ItemEventArgs e)
    {
        if(e.ItemHolder == null)
            return;

        // Holders whose entity is not a Player are ignored.
        if (e.ItemHolder.CurrentEntity is not Player player)
        {
            return;
        }
        RpcChangeEatSprite(player);
    }


    private void OnDestroy()
    {
        if (_item != null)
        {
            _item.OnTraitChanged -= OnTraitChanged;
            _item.OnPickupEvent -= OnHold;
        }
    }

    [ClientRpc]
    private void RpcChangeEatSprite(Player player)
    {
        // Unity's object check: a destroyed Item counts as false here, so the RPC does nothing on
        // a client whose item is gone.
        if(!_item)
            return;
        
        player.PlayerController.PlayerEat.ChangeEatSprite(_item.ItemSprite.sprite);
    }

    private void OnTraitChanged(object sender, ItemEventArgs e)
    {
        // With no traits the sprite and the trait preview are left as they are.
        if (_item.TraitInitializers.Count == 0)
        {
            return;
        }

        _item.SetTraitPreviewActive(true);
        _item.SetTraitPreviewIcon();
        
        Data.Rank highestRank = Data.Rank.None;
        // Null traits are skipped, and ranks are compared by enum value; if no trait rises above
        // None, highestRank stays None.
        foreach (TraitInitializer traitInitializer in _item.TraitInitializers)
        {
            if (traitInitializer.Trait == null)
            {
                continue;
            }

            if (traitInitializer.Trait.Data.Rank > highestRank)
            {
                highestRank = traitInitializer.Trait.Data.Rank;
            }
        }

        // The first entry with that rank wins; if none matches, the sprite is not changed.
        foreach (RankSprite rankSprite in rankSprites)
        {
            if (rankSprite.rank == highestRank)
            {
                _item.ItemSprite.sprite = rankSprite.sprite;
                
                if(e.ItemHolder != null)
                {
                    if (e.ItemHolder.CurrentEntity is Player player)
                    {
                        player.PlayerController.PlayerEat.ChangeEatSprite(_item.ItemSprite.sprite);
                    }
                }
                
                break;
            }
        }
    }

    public void OnDespawned()
    {
        if (_item != null)
        {
            _item.OnPickupEvent -= OnHold;
        }
    }
}
