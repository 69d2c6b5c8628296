/*
 * Client-side visual for freeze stacks. RpcSetFreezeRatio shows the effect object at the stack
 * index and tints the skin from white toward freezeColor by the stack ratio. RpcRemove hides every
 * effect and stops the tint tween.
 */
using System.Collections.Generic;
using DG.Tweening;
using Mirror;
using UnityEngine;

public class VisualFreezing : VisualObject
{
    [SerializeField] private List<GameObject> freezeEffectPrefabs;
    [SerializeField]
    private Color freezeColor = Color.cyan; 
    private PlayerSkinColorController.TweenReference _skinColorTweenRef;
    private int prevStackCount = -1;
    
    [ClientRpc]
    public void RpcSetFreezeRatio(int stackCount)
    {
        // Effects and sound change only when the count differs from the last call, and
        // prevStackCount starts at -1 so the first call applies.
        if (prevStackCount != stackCount)
        {
            prevStackCount = stackCount;
            foreach (var freezeEffect in freezeEffectPrefabs)
            {
                freezeEffect.SetActive(false);
            }
            // stackCount is used directly as a list index, so it must lie between 0 and Count - 1.
            freezeEffectPrefabs[stackCount].SetActive(true);
            SoundManager.Instance.PlaySound(new SoundData()
            {
                SoundEnum = SoundEnum.Snowman_Freeze,
                Position = Player.CenterPos,
                Volume = 1f,
                MinDistance = 0.2f,
                MaxDistance = 30f,
            });
        }
        // The previous tween is killed first so two tweens never drive the skin colour at once.
        if (_skinColorTweenRef != null)
        {
            _skinColorTweenRef.Kill();
        }
        // Example: with four effects and two stacks, the colour is halfway between white and
        // freezeColor.
        var color = Color.Lerp(Color.white, freezeColor, (float)stackCount / (float)freezeEffectPrefabs.Count);
        _skinColorTweenRef = Player.PlayerObjectController.PlayerSkinColorController.SetSkinColor(color, 0, Ease.Linear);
    }
    [ClientRpc]
    public void RpcRemove()
    {
        foreach (var freezeEffect in freezeEffectPrefabs)
        {
            freezeEffect.SetActive(false);
        }
        if (_skinColorTweenRef != null)
        {
            _skinColorTweenRef.Kill();
            _skinColorTweenRef = null;
        }
    }
}
