namespace Prototype.Boss.DiceBoss
{
    /// <summary>
    /// How a boss die picks its next face when rolled: a random other face, one up, one down, or as
    /// the first or second of a pair of dice that move in turn.
    /// </summary>
    public enum DiceBehavior
    {
        Random,
        Increment,
        Decrement,
        FirstMover,
        SecondMover
    }
}
