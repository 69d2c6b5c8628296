using UnityEngine;

namespace _02.Scripts.Tutorial
{
    /// <summary>
    /// A phase with a target in the world that the tutorial panel marks.
    /// </summary>
    public interface ITargetTransformPhase
    {
        Transform TargetTransform { get; }
    }
}
