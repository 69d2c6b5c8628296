/*
 * Switches a boss's sprite renderers between normal and mad looks by swapping their materials and
 * fading the alpha of a shader colour. Awake copies each list's replacement materials, so colour
 * changes stay on this object's copies. ChangeMode records each renderer's first material, assigns
 * the replacement matched by original material and state, and fades in the first replacement for
 * that state in each list. MadOff fades that material out, and ResetMaterial puts the recorded
 * materials back. Each renderer list is matched only against its own match list, and every fade
 * shares one cancellation source, so starting new fades cancels the running ones.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;

public class BossMadController: MonoBehaviour
{
    [SerializeField] private BossMadState _currentBossMadState;
    
    [SerializeField] private GameObject _madEffect;
    private CancellationTokenSource _cancellationTokenSource;

    /// <summary>
    /// Maps each renderer to the material it had before its first swap; ResetMaterial restores from
    /// it and then clears it.
    /// </summary>
    private Dictionary<SpriteRenderer, Material> _highlightRenderers = new Dictionary<SpriteRenderer, Material>();

    /// <summary>
    /// Holds the _MadColor value as first read per material, used as the fade-in target and as the
    /// base for fade-out.
    /// </summary>
    private readonly Dictionary<Material, Color> _originMadColors = new Dictionary<Material, Color>();

    private Color GetOriginMadColor(Material material)
    {
        if (!_originMadColors.TryGetValue(material, out var color))
        {
            color = material.GetColor(BossMadColorHash);
            _originMadColors[material] = color;
        }
        return color;
    }

    public static readonly int BossMadColorHash = Shader.PropertyToID("_MadColor");

    public enum BossMadState
    {
        Normal,
        Mad
    }

    [System.Serializable]
    public struct MaterialMatch
    {
        public Material OriginalMaterial;
        public Material NewMaterial;
        public BossMadState BossMadState;
    }

    [SerializeField] private List<SpriteRenderer> _targetSpriteRenderers = new List<SpriteRenderer>();
    
    [SerializeField] private List<SpriteRenderer> _targetSpriteRenderers2 = new List<SpriteRenderer>();

    [SerializeField] private List<MaterialMatch> _materialMatches = new List<MaterialMatch>();
    
    [SerializeField] private List<MaterialMatch> _materialMatches2 = new List<MaterialMatch>();

    /// <summary>
    /// Replaces each NewMaterial with a new copy, so SetColor calls during fades change this
    /// object's copy rather than the material the list referenced.
    /// </summary>
    private void Awake()
    {
        for (var i = 0; i < _materialMatches.Count; i++)
        {
            var matchItem = _materialMatches[i];
            if (matchItem.NewMaterial != null)
            {
                matchItem.NewMaterial = new Material(matchItem.NewMaterial);
            }
            _materialMatches[i] = matchItem;
        }

        for (var i = 0; i < _materialMatches2.Count; i++)
        {
            var matchItem = _materialMatches2[i];
            if (matchItem.NewMaterial != null)
            {
                matchItem.NewMaterial = new Material(matchItem.NewMaterial);
            }
            _materialMatches2[i] = matchItem;
        }
    }

    private void OnDestroy()
    {
        CancelAndDisposeCancellationTokenSource();
    }

    /// <summary>
    /// The finally block disposes and clears the source even if Cancel throws from a registered
    /// callback.
    /// </summary>
    private void CancelAndDisposeCancellationTokenSource()
    {
        if (_cancellationTokenSource == null)
        {
            return;
        }

        try
        {
            _cancellationTokenSource.Cancel();
        }
        finally
        {
            _cancellationTokenSource.Dispose();
            _cancellationTokenSource = null;
        }
    }

    /// <summary>
    /// Cancels any fades still running from an earlier call and hands out a token for the new ones.
    /// </summary>
    private CancellationToken ResetCancellationTokenSource()
    {
        CancelAndDisposeCancellationTokenSource();
        _cancellationTokenSource = new CancellationTokenSource();
        return _cancellationTokenSource.Token;
    }

    /// <summary>
    /// Returns the first entry for the state that has a new material, ignoring its original
    /// material; this picks the one material whose colour is faded.
    /// </summary>
    private static bool TryGetNewMaterial(List<MaterialMatch> matches, BossMadState bossMadState, out Material material)
    {
        for (var i = 0; i < matches.Count; i++)
        {
            var matchItem = matches[i];
            if (matchItem.BossMadState != bossMadState || matchItem.NewMaterial == null)
            {
                continue;
            }

            material = matchItem.NewMaterial;
            return true;
        }

        material = null;
        return false;
    }

    /// <summary>
    /// Both the state and the original material must agree; a null original never matches, and the
    /// first matching entry wins.
    /// </summary>
    private static bool TryGetMatchedNewMaterial(
        List<MaterialMatch> matches,
        Material originalMaterial,
        BossMadState bossMadState,
        out Material material)
    {
        if (originalMaterial == null)
        {
            material = null;
            return false;
        }

        for (var i = 0; i < matches.Count; i++)
        {
            var matchItem = matches[i];
            if (matchItem.BossMadState != bossMadState ||
                matchItem.OriginalMaterial != originalMaterial ||
                matchItem.NewMaterial == null)
            {
                continue;
            }

            material = matchItem.NewMaterial;
            return true;
        }

        material = null;
        return false;
    }

    public void ChangeMode(BossMadState bossMadState)
    {
        // Cancelling first stops the earlier fades, whose OnKill callbacks jump them to their own
        // end colour, before new fades on the same material start.
        var token = ResetCancellationTokenSource();
        _currentBossMadState = bossMadState;

        if (_madEffect != null)
        {
            // The effect object is shown only for Mad and hidden for every other state.
            _madEffect.SetActive(bossMadState == BossMadState.Mad);
        }

        if (TryGetNewMaterial(_materialMatches, bossMadState, out var targetNewMaterial))
        {
            // The colour first read from each material is kept, then alpha is set to 0 and
            // tweened back up to it, so later calls always fade to that colour.
            var originColor = GetOriginMadColor(targetNewMaterial);
            targetNewMaterial.SetColor(BossMadColorHash, new Color(originColor.r, originColor.g, originColor.b, 0));
            // Runs a linear 0.5 s fade of alpha from 0 to the recorded alpha; a recorded alpha of
            // 1 gives 0.5 at 0.25 s. OnKill sets the end colour whether the tween completes or is
            // cancelled.
            DOTween.To(() => targetNewMaterial.GetColor(BossMadColorHash), x => targetNewMaterial.SetColor(BossMadColorHash, x), originColor,0.5f)
                .SetEase(Ease.Linear)
                .OnKill(()=>{targetNewMaterial.SetColor(BossMadColorHash, originColor);})
                .WithCancellation(token);
        }

        if (TryGetNewMaterial(_materialMatches2, bossMadState, out var targetNewMaterial2))
        {
            var originColor = GetOriginMadColor(targetNewMaterial2);
            targetNewMaterial2.SetColor(BossMadColorHash, new Color(originColor.r, originColor.g, originColor.b, 0));
            DOTween.To(() => targetNewMaterial2.GetColor(BossMadColorHash), x => targetNewMaterial2.SetColor(BossMadColorHash, x), originColor,0.5f)
                .SetEase(Ease.Linear)
                .OnKill(()=>{targetNewMaterial2.SetColor(BossMadColorHash, originColor);})
                .WithCancellation(token);
        }
        
        foreach (var targetSpriteRenderer in _targetSpriteRenderers)
        {
            if (targetSpriteRenderer == null)
            {
                continue;
            }

            var originalMaterial = targetSpriteRenderer.sharedMaterial;

            if (TryGetMatchedNewMaterial(_materialMatches, originalMaterial, bossMadState, out var matchedMaterial))
            {
                // Only the first original is recorded, so repeated mode changes still restore the
                // renderer's starting material.
                if (!_highlightRenderers.ContainsKey(targetSpriteRenderer))
                {
                    _highlightRenderers[targetSpriteRenderer] = originalMaterial;
                }
                
                // A renderer still showing its original gets its own copy of the matched material;
                // otherwise the matched material itself is assigned.
                if (targetSpriteRenderer.material == originalMaterial)
                {
                    targetSpriteRenderer.material = new Material(matchedMaterial);
                }
                else
                {
                    targetSpriteRenderer.material = matchedMaterial;
                }
            }
        }

        // Applies the same swap to the second renderer list, matched only against the second match
        // list.
        foreach (var targetSpriteRenderer in _targetSpriteRenderers2)
        {
            if (targetSpriteRenderer == null)
            {
                continue;
            }

            var originalMaterial = targetSpriteRenderer.sharedMaterial;

            if (TryGetMatchedNewMaterial(_materialMatches2, originalMaterial, bossMadState, out var matchedMaterial))
            {
                if (!_highlightRenderers.ContainsKey(targetSpriteRenderer))
                {
                    _highlightRenderers[targetSpriteRenderer] = originalMaterial;
                }

                if (targetSpriteRenderer.material == originalMaterial)
                {
                    targetSpriteRenderer.material = new Material(matchedMaterial);
                }
                else
                {
                    targetSpriteRenderer.material = matchedMaterial;
                }
            }
        }
    }
    
    /// <summary>
    /// Fades the current state's first replacement material in each list to alpha 0 over 0.5 s; the
    /// state, the effect and the renderer materials are left as they are.
    /// </summary>
    public void MadOff()
    {
        var token = ResetCancellationTokenSource();

        if (TryGetNewMaterial(_materialMatches, _currentBossMadState, out var targetNewMaterial))
        {
            var originColor = GetOriginMadColor(targetNewMaterial);
            var newColor = new Color(originColor.r, originColor.g, originColor.b, 0);
            DOTween.To(() => targetNewMaterial.GetColor(BossMadColorHash), x => targetNewMaterial.SetColor(BossMadColorHash, x), newColor,0.5f)
                .SetEase(Ease.Linear)
                .OnKill(()=>{targetNewMaterial.SetColor(BossMadColorHash, newColor);})
                .WithCancellation(token);
        }

        if (TryGetNewMaterial(_materialMatches2, _currentBossMadState, out var targetNewMaterial2))
        {
            var originColor = GetOriginMadColor(targetNewMaterial2);
            var newColor = new Color(originColor.r, originColor.g, originColor.b, 0);
            DOTween.To(() => targetNewMaterial2.GetColor(BossMadColorHash), x => targetNewMaterial2.SetColor(BossMadColorHash, x), newColor,0.5f)
                .SetEase(Ease.Linear)
                .OnKill(()=>{targetNewMaterial2.SetColor(BossMadColorHash, newColor);})
                .WithCancellation(token);
        }
    }
    
    /// <summary>
    /// New renderers join only the first list and are matched against the first match list;
    /// duplicates are skipped.
    /// </summary>
    public void AddTargetSpriteRenderer(SpriteRenderer[] spriteRenderers)
    {
        foreach (var spriteRenderer in spriteRenderers)
        {
            if (!_targetSpriteRenderers.Contains(spriteRenderer))
                _targetSpriteRenderers.Add(spriteRenderer);
        }
        
        // When already in a non-Normal state, the passed renderers get the current state's swap at
        // once, without a fade.
        if (_currentBossMadState != BossMadState.Normal)
        {
            foreach (var targetSpriteRenderer in spriteRenderers)
            {
                if (targetSpriteRenderer == null)
                {
                    continue;
                }

                var originalMaterial = targetSpriteRenderer.sharedMaterial;

                if (TryGetMatchedNewMaterial(_materialMatches, originalMaterial, _currentBossMadState, out var matchedMaterial))
                {
                    if (!_highlightRenderers.ContainsKey(targetSpriteRenderer))
                    {
                        _highlightRenderers[targetSpriteRenderer] = originalMaterial;
                    }
                    
                    if (targetSpriteRenderer.material == originalMaterial)
                    {
                        targetSpriteRenderer.material = new Material(matchedMaterial);
                    }
                    else
                    {
                        targetSpriteRenderer.material = matchedMaterial;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Restores the recorded materials without a fade and forgets them, so the next ChangeMode
    /// records the renderers' materials again.
    /// </summary>
    public void ResetMaterial()
    {
        if (_madEffect != null)
        {
            _madEffect.SetActive(false);
        }
        
        _currentBossMadState = BossMadState.Normal;
        
        foreach (var targetSpriteRenderer in _highlightRenderers)
        {
            if (targetSpriteRenderer.Key != null)
                targetSpriteRenderer.Key.material = targetSpriteRenderer.Value;
        }
        
        _highlightRenderers.Clear();
    }
}
