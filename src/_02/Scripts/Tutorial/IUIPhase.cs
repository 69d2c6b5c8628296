namespace _02.Scripts.Tutorial
{
    /// <summary>
    /// Marks a phase that the tutorial panel shows while it runs.
    /// </summary>
    public interface IUIPhase
    {
    }
}
