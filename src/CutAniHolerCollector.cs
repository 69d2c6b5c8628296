/*
 * Indexes the CutAniHolder components under this object by CutAniEnum, taking each key from its
 * game object's name. CollectCutAniHolders rebuilds the map from GetHolders, while GetCutAniHolder
 * and DeActiveCutAniHolders only read it, so they find nothing until a collect has run.
 */
using System.Collections.Generic;
using UnityEngine;

public class CutAniHolerCollector : MonoBehaviour
{
    public Dictionary<CutAniEnum, CutAniHolder> CutAniHolders = new Dictionary<CutAniEnum, CutAniHolder>();

    public void CollectCutAniHolders()
    {
        CutAniHolder[] holces = GetHolders();
        CutAniHolders.Clear();

        foreach (CutAniHolder holder in holces)
        {
            CutAniEnum cutAniEnum;
            // Names go through SanitizeForEnum before a case-sensitive parse; when two holders map
            // to the same value, the later one in child order wins.
            if (System.Enum.TryParse(SanitizeForEnum(holder.gameObject.name), out cutAniEnum))
            {
                CutAniHolders[cutAniEnum] = holder;
            }
            else
            {
                Debug.LogWarning($"CutAniHolder with name {holder.gameObject.name} does not match any CutAniEnum.");
            }
        }

        if (CutAniHolders.Count == 0)
        {
            Debug.LogWarning("No valid CutAniHolders found in the scene.");
        }
    }

    public void DeActiveCutAniHolders()
    {
        foreach (var holder in CutAniHolders.Values)
        {
            if (holder != null)
            {
                holder.gameObject.SetActive(false);
            }
        }
    }

    public CutAniHolder GetCutAniHolder(CutAniEnum cutAniEnum)
    {
        if (CutAniHolders.TryGetValue(cutAniEnum, out CutAniHolder holder))
        {
            return holder;
        }

        Debug.LogWarning($"CutAniHolder for {cutAniEnum} not found.");
        return null;
    }

    /// <summary>
    /// Strips every character other than letters, digits and underscore, then prefixes "_" when the
    /// result starts with a digit. Example: "MVP (1)" becomes "MVP1" and "2Boss" becomes "_2Boss";
    /// an empty result fails the parse.
    /// </summary>
    public static string SanitizeForEnum(string input)
    {
        string sanitized = System.Text.RegularExpressions.Regex.Replace(input, @"[^a-zA-Z0-9_]", string.Empty);

        if (sanitized.Length > 0 && char.IsDigit(sanitized[0]))
        {
            sanitized = "_" + sanitized;
        }

        return sanitized;
    }
    public CutAniHolder[] GetHolders()
    {
        // Passing true includes inactive children, so disabled holders are indexed too.
        CutAniHolder[] cutAniHolders = GetComponentsInChildren<CutAniHolder>(true);
        if (cutAniHolders.Length == 0)
        {
            Debug.LogWarning("No CutAniHolder found in children of " + gameObject.name);
        }
        return cutAniHolders;
    }


}
