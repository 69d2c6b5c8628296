using UnityEngine;

/// <summary>
/// A searcher that finds the entities its owner can see; subclasses choose how.
/// </summary>
public abstract class TargetSearcher : MonoBehaviour
{
    public abstract Entity[] Search();
}
