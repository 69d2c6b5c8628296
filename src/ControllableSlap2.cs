/// <summary>
/// The later-phase slap: the same sweep, twice in a row.
/// </summary>
public class ControllableSlap2 : ControllableSlap
{
    public ControllableSlap2()
    {
        SlapCount = 2;
    }
}
