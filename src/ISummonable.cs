/// <summary>
/// Gives an implementer one readable and writable SummonType property.
/// </summary>
public interface ISummonable
{
    SummonType SummonType { get; set; }
}
