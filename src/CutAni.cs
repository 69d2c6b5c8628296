/*
 * Shows one cut-in animation chosen by CutAniEnum, hiding every other holder under the same
 * collector first.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Plays the cut-in animations under it by name; only one shows at a time.
/// </summary>
public class CutAni : MonoSingleton<CutAni>
{
    [SerializeField] private CutAniHolerCollector _cutAniHolerCollector;

    public CutAniHolerCollector CutAniHolerCollector
    {
        get
        {
            // First read only: finds the collector even when inactive, then gathers and hides its
            // holders.
            if (_cutAniHolerCollector == null)
            {
                _cutAniHolerCollector = GetComponentInChildren<CutAniHolerCollector>(true);
                _cutAniHolerCollector.CollectCutAniHolders();
                _cutAniHolerCollector.DeActiveCutAniHolders();
            }
            return _cutAniHolerCollector;
        }
    }

    public static void StartCutAni(CutAniEnum cutAniEnum)
    {
        if (!IsExist) return;
        var collector = Instance.CutAniHolerCollector;
        var holder = collector.GetCutAniHolder(cutAniEnum);
        if (holder == null) return;
        // Hidden before the chosen one plays, so only it shows; Play runs unawaited through
        // Forget.
        collector.DeActiveCutAniHolders();
        holder.Play().Forget();
    }
}
