using UnityEngine;

/// <summary>
/// count defaults to one ore per call.
/// </summary>
public interface IOreDropper
{
    void DropOre(Entity expTarget, float traitChance, int count = 1);
}
