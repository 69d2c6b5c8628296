/*
 * Plays ore spawn and despawn scale tweens on clients and picks the ore's sprite from its hit
 * points. The despawn tween ends by returning the parent object to the pool, but only where
 * isServer is true. ChangeSpriteByHp expects the list sorted ascending by breakHp, which the
 * context-menu command does.
 */
using System.Collections.Generic;
using DG.Tweening;
using Mirror;
using UnityEngine;
using ZLinq;

[DisallowMultipleComponent]
[RequireComponent(typeof(SpriteRenderer))]
public class OreSpriteController : NetworkBehaviour
{
    private SpriteRenderer _spriteRenderer;

    private void Awake()
    {
        _spriteRenderer = GetComponent<SpriteRenderer>();
    }

    [ClientRpc]
    public void OreSpawnAnimation(Vector3 oreSpawnScale, float oreSpawnDuration)
    {
        // Resetting to zero makes the elastic tween grow the ore from nothing.
        transform.localScale = Vector3.zero;
        transform.DOScale(oreSpawnScale, oreSpawnDuration).SetEase(Ease.InOutElastic);
    }

    [ClientRpc]
    public void OreDespawnAnimation(float oreDespawnDuration)
    {
        transform.DOScale(Vector3.zero, oreDespawnDuration).OnComplete(() =>
            {
                if (isServer)
                {
                    // The parent object is released, so this component sits on a child of the
                    // pooled object.
                    NetworkPoolManager.Release(transform.parent.gameObject);
                }
            }
        );
    }

    [ContextMenu("OrderedOreBreakSprites")]
    private void OrderOreBreakSprites()
    {
        _oreBreakSprites = _oreBreakSprites.OrderBy(sprite => sprite.breakHp).ToList();
    }

    public void ChangeSpriteByHp(int hp)
    {
        foreach (var oreBreakSprite in _oreBreakSprites)
        {
            // With thresholds 10, 50 and 100, hp 30 picks the 50 sprite. If hp exceeds every
            // breakHp, the sprite is left unchanged.
            if (hp <= oreBreakSprite.breakHp)
            {
                _spriteRenderer.sprite = oreBreakSprite.breakSprite;
                return;
            }
        }
    }

    [Header("오름차순 정렬 함수 에디터에서 꼭 실행시켜주기")] [SerializeField]
    private List<OreBreakSprite> _oreBreakSprites = new(5);
}
