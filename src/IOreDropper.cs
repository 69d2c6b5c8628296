using UnityEngine;

/// <summary>
/// count defaults to one ore per call, traitChance to drops that carry no trait.
/// </summary>
public interface IOreDropper
{
    void DropOre(Entity expTarget, float traitChance = 0f, int count = 1);
}
