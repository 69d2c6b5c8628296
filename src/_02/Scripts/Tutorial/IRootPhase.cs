namespace _02.Scripts.Tutorial
{
    /// <summary>
    /// A top-level tutorial step whose name key heads the tutorial panel.
    /// </summary>
    public interface IRootPhase
    {
        string RootPhaseName { get; }
    }
}
