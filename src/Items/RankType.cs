namespace Items
{
    /// <summary>A drop box or card grade, lowest first.</summary>
    public enum RankType
    {
        C,
        B,
        A,
        S,
    }
}
