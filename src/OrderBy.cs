/// <summary>
/// Sort direction. Ascending is zero and so is the default value.
/// </summary>
public enum OrderBy
{
    Ascending,
    Descending
}
