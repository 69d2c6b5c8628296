/// <summary>
/// Boss states Idle, Move, Attack and Dead, numbered zero to three in that order.
/// </summary>
public enum BossStatus
{
    Idle,
    Move,
    Attack,
    Dead
}
