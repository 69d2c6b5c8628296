using Mirror;

// Server -> client sync packet for a single statistic
public struct SyncStatisticMessage : NetworkMessage
{
    // The type of statistics to sync
    public StatisticType Type;
    // Player ID, object ID, enemy ID
    public int Id;
    // Statistics score
    public float Score;

    /// <summary>
    /// Type, Id and Score are all sent as-is; the client overwrites its value rather than adding to
    /// it.
    /// </summary>
    public SyncStatisticMessage(StatisticType type, int id, float score)
    {
        this.Type = type;
        this.Id = id;
        this.Score = score;
    }
}
