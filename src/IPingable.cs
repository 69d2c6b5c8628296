/// <summary>
/// Exposes a settable PingType. PingType.None is minus one, so Normal is zero and the default.
/// </summary>
public interface IPingable
{
    PingType PingType { get; set; }
}

public enum PingType
{
    None = -1, Normal, Elite, Boss, Nexus, Tower,
}
