using R3;

namespace _02.Scripts.Tutorial
{
    /// <summary>
    /// A phase whose instruction text the tutorial panel shows and follows.
    /// </summary>
    public interface IPhaseString
    {
        Observable<string> PhaseString { get; }
    }
}
