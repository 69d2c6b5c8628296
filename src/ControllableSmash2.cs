/// <summary>
/// The later-phase slam: the same leap, twice in a row.
/// </summary>
public class ControllableSmash2 : ControllableSmash
{
    public ControllableSmash2()
    {
        SmashCount = 2;
    }
}
