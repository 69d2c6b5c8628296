/*
 * Draws a dotted arc from a throw start to its target using pooled circle sprites, plus an
 * explosion or buff area marker at the landing point, sized for the held item. DrawPreview first
 * calls SetSpotsByCount, which resizes the spot list and creates missing markers. It then places
 * each spot along a straight path lifted by a rise-and-fall height curve. The spots and markers
 * persist between calls, so repeated previews reuse the same objects. DeleteAllSpots fades the
 * spots and shrinks the markers, then returns them to the pool.
 */
using System.Collections.Generic;
using DG.Tweening;
using Cysharp.Threading.Tasks;
using CyvaVan.Data;
using CyvaVan.Util;
using UnityEngine;
using UnityEngine.SceneManagement;

public class ThrowPreview : MonoBehaviour
{
    /// <summary>
    /// Pooled spots in path order; the last one marks the landing point.
    /// </summary>
    private readonly List<SpriteRenderer> _lineSpots                = new();
    private readonly LazyAddressable<GameObject> _throwExplosionPreview = new ("ThrowExplosionPreview.prefab");
    private readonly LazyAddressable<GameObject> _throwBuffPreview      = new ("ThrowBuffPreview.prefab");
    /// <summary>
    /// Null while no marker is held. A marker is only created when its field is null, so each kind
    /// exists at most once until DeleteAllSpots clears it.
    /// </summary>
    private Transform _throwExplosionPreviewTransform;
    private Transform _throwBuffPreviewTransform;
    
    private Player _player;
    private Item   _item;

    /// <summary>
    /// Grows or shrinks the list to exactly count, taking fresh spots from the pool or releasing
    /// from the end. Then it picks area markers for the held item.
    /// </summary>
    private void SetSpotsByCount(int count)
    {
        while (_lineSpots.Count != count)
        {
            if (_lineSpots.Count < count)
            {
                SpriteRenderer spot = PoolManager.Get<GameObject>(ThrowPreviewCircle.Value).GetComponent<SpriteRenderer>();
                ResetSpot(spot);
                _lineSpots.Add(spot);
            }
            else
            {
                SpriteRenderer spot = _lineSpots[^1];
                PoolManager.Release(spot.gameObject);
                _lineSpots.Remove(spot);
            }
        }
        
        if (_player.ItemHolder.IsHoldingItem)
        {
            _item =  _player.ItemHolder.HoldingItem;
            
            // Explosive data takes priority over the AllyCannon case below, because both require
            // the explosion marker to still be null.
            if (_item.Data.Interaction.IsShowExplosionRange && _throwExplosionPreviewTransform == null && Database.TrySearch(_item.Data.Id, out Data.Items.Explosive explosiveData))
            {
                _throwExplosionPreviewTransform = PoolManager.Get<GameObject>(_throwExplosionPreview.Value).transform;
                // A positive configured radius wins, otherwise the range is derived from damage.
                // The marker is scaled to a diameter flattened by YRatio: radius 1.5 gives width 3
                // and height 3 * YRatio.
                float explosionRange = explosiveData.Radius > 0 ? explosiveData.Radius : ExplosionManager.GetRange(explosiveData.Damage);
                _throwExplosionPreviewTransform.localScale = new Vector3(explosionRange * 2, explosionRange * 2 * ExplosionManager.YRatio, 1);
            }

            // A thrown player with the AllyCannon trait gets a fixed radius of 2, which means a
            // scale of 4 by 4 * YRatio.
            if (_player.TraitHolder.IsHaveTrait("Trait_AllyCannon") && _item.Data.Id == "Item_Player" && _throwExplosionPreviewTransform == null)
            {
                _throwExplosionPreviewTransform = PoolManager.Get<GameObject>(_throwExplosionPreview.Value).transform;
                int range = 2;
                _throwExplosionPreviewTransform.localScale = new Vector3(range * 2, range * 2 * ExplosionManager.YRatio, 1);
            }
            
            if (_item.Data.Interaction.IsShowBuffRange && _throwBuffPreviewTransform == null && Database.TrySearch<Data.BuffHandle>(_item.Data.Id, out Data.BuffHandle buffData))
            {
                _throwBuffPreviewTransform = PoolManager.Get<GameObject>(_throwBuffPreview.Value).transform;
                _throwBuffPreviewTransform.localScale = new Vector3(buffData.AreaApplyRadius * 2, buffData.AreaApplyRadius * 2 * ExplosionManager.YRatio, 1);
            }
            
            // Fallback for items with a slot-machine potion handler, used only when no buff marker
            // came from database data.
            if(_throwBuffPreviewTransform == null && _item.TryGetComponent(out SlotMachinePotionBreakHandle potionBreakHandle))
            {
                _throwBuffPreviewTransform = PoolManager.Get<GameObject>(_throwBuffPreview.Value).transform;
                _throwBuffPreviewTransform.localScale = new Vector3(potionBreakHandle.AreaApplyRadius * 2, potionBreakHandle.AreaApplyRadius * 2 * ExplosionManager.YRatio, 1);
            }
        }
    }

    private void Awake()
    {
        // On every scene load, spot references are dropped without being released; the marker
        // fields are left as they are.
        SceneManager.sceneLoaded += (_, _) =>
        {
            _lineSpots.Clear();
        };
        
        _player = GetComponentInParent<Player>();
    }

    /// <summary>
    /// Kills any running tween and restores the half-transparent small look, since a pooled spot
    /// may return faded or with the enlarged landing scale.
    /// </summary>
    private void ResetSpot(SpriteRenderer spot)
    {
        spot.DOKill();
        spot.color = new Color(1, 1, 1, 0.5f);
        spot.transform.localScale = new Vector3(0.2f, 0.2f, 0.2f);
    }

    /// <summary>
    /// Spots leave the list immediately but are only released after their 0.3 s fade. Markers
    /// shrink to zero over 0.3 s, then are released and their fields nulled. All tweens are tied to
    /// destroyCancellationToken.
    /// </summary>
    public void DeleteAllSpots()
    {
        foreach (SpriteRenderer spot in _lineSpots)
        {
            spot.GetComponent<SpriteRenderer>()
                .DOColor(new Color(1, 1, 1, 0), .3f)
                .OnComplete(() =>
                {
                    PoolManager.Release(spot.gameObject);
                })
                .WithCancellation(destroyCancellationToken);
        }

        _lineSpots.Clear();
        
        if(_throwExplosionPreviewTransform != null)
        {
            _throwExplosionPreviewTransform.DOScale(Vector3.zero, .3f).OnComplete(() =>
            {
                PoolManager.Release(_throwExplosionPreviewTransform.gameObject);
                _throwExplosionPreviewTransform = null;
            })
            .WithCancellation(destroyCancellationToken);
        }
        
        if(_throwBuffPreviewTransform != null)
        {
            _throwBuffPreviewTransform.DOScale(Vector3.zero, .3f).OnComplete(() =>
            {
                PoolManager.Release(_throwBuffPreviewTransform.gameObject);
                _throwBuffPreviewTransform = null;
            })
            .WithCancellation(destroyCancellationToken);
        }
    }

    /// <summary>
    /// steps must be at least 1, because the last spot is indexed after the loop. Spot i sits at
    /// start + (target - start) * i / steps, raised by GetHeight. With steps 10, index 5 gives
    /// ratio 0.5: halfway along, at full jumpForce height.
    /// </summary>
    public void DrawPreview(Vector2 startPosition, Vector2 targetPosition, float jumpForce, int steps = 10)
    {
        SetSpotsByCount(steps);

        Vector2 directionX = (targetPosition - startPosition);
        for (int index = 1; index <= steps; index++)
        {
            float ratio = (float)index / steps;

            Vector2 addVecX = directionX;
            addVecX  *= ratio;
            addVecX.y += GetHeight(jumpForce, ratio);

            _lineSpots[index - 1].transform.position = startPosition + addVecX;
            // The final spot has height 0, so it lands exactly on the target, and the area markers
            // are placed there too.
            if(index == steps)
            {
                if(_throwExplosionPreviewTransform != null)
                {
                    _throwExplosionPreviewTransform.position = startPosition + addVecX;
                }
                if(_throwBuffPreviewTransform != null)
                {
                    _throwBuffPreviewTransform.position = startPosition + addVecX;
                }
            }
        }
        
        // The landing spot is enlarged and flattened by YRatio, matching the area markers.
        _lineSpots[^1].transform.localScale = new Vector3(0.7f, 0.7f * ExplosionManager.YRatio, 0.4f);
    }

    /// <summary>
    /// Folds ratio into a tent shape (0 to 0, 0.5 to 1, 1 to 0) and then eases it. For example,
    /// 0.25 becomes 0.5, which eases to 0.75, times jumpForce; 0.75 gives the same value, so the
    /// arc is symmetric.
    /// </summary>
    public float GetHeight(float jumpForce, float ratio)
    {
        ratio *= 2;
        if (ratio > 1)
        {
            ratio = 1 - (ratio - 1);
        }

        return EaseOutQuad(ratio) * jumpForce;
    }

    /// <summary>
    /// Maps 0 to 0 and 1 to 1, with a slope that falls to zero at 1.
    /// </summary>
    public static float EaseOutQuad(float x)
    {
        return 1 - (1 - x) * (1 - x);
    }

    /// <summary>
    /// Shared by every instance; its Value is the prefab that SetSpotsByCount passes to
    /// PoolManager.
    /// </summary>
    private static readonly LazyAddressable<GameObject> ThrowPreviewCircle = new("ThrowPreviewCircle_Prefab");
}
