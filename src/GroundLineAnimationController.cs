using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Each frame it pushes the flag to only the first ground line that is not null and not dissolving.
/// </summary>
public class GroundLineAnimationController : MonoBehaviour
{
    /// <summary>
    /// true일 때 지면선 파괴 준비 상태
    /// </summary>
    [SerializeField] private bool ActiveGroundLine = false;

    [SerializeField]
    public List<RafflesiaGroundLine> _rafflesiaGroundLines = new List<RafflesiaGroundLine>();

    void Update()
    {
        if (_rafflesiaGroundLines.Count == 0)
            return;

        // Apply the active state to the first ground line that is not null and not dissolving
        foreach (var groundLine in _rafflesiaGroundLines)
        {
            if(groundLine == null) continue;
            if(groundLine.IsDissolving) continue;
            groundLine.ActiveGroundLine(ActiveGroundLine);
            // The break leaves later lines untouched until earlier ones start dissolving.
            break;
        }
    }

    public void SetActiveGroundLine(bool isActive)
    {
        ActiveGroundLine = isActive;
    }
}
