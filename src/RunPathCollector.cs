using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Gathers the run paths under this object and hands out random picks without repeating the
/// previous one.
/// </summary>
public class RunPathCollector : MonoBehaviour
{
    private List<WeightedBezierPathBehaviour> _pathBehaviours = new List<WeightedBezierPathBehaviour>();
    private WeightedBezierPathBehaviour _lastSelectedPath;

    private void Awake()
    {
        _pathBehaviours.AddRange(GetComponentsInChildren<WeightedBezierPathBehaviour>());
    }

    public WeightedBezierPathBehaviour GetRandomPathBehaviour()
    {
        if (_pathBehaviours.Count == 0)
        {
            return null;
        }

        // If there is only one path, return it directly
        if (_pathBehaviours.Count == 1)
        {
            _lastSelectedPath = _pathBehaviours[0];
            return _lastSelectedPath;
        }

        // Create a list of filtered paths that excludes the last selected path
        List<WeightedBezierPathBehaviour> filteredPaths = new List<WeightedBezierPathBehaviour>();
    
        foreach (WeightedBezierPathBehaviour path in _pathBehaviours)
        {
            if (path != _lastSelectedPath)
            {
                filteredPaths.Add(path);
            }
        }
    
        // If filtered paths are empty, use all paths
        if (filteredPaths.Count == 0)
        {
            // This fallback only triggers when every entry is the last selected path, which can
            // happen with duplicate entries.
            filteredPaths = _pathBehaviours;
        }

        // Select a new path randomly from the filtered paths
        int randomIndex = Random.Range(0, filteredPaths.Count);
        _lastSelectedPath = filteredPaths[randomIndex];
        return _lastSelectedPath;
    }
}
