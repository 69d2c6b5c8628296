/// <summary>
/// Two run modes, Run and SelfDestruct. Run is the zero default.
/// </summary>
public enum RunType
{
    Run,
    SelfDestruct
}
