namespace Items
{
    /// <summary>
    /// How a value changes an original one: added to it, multiplied into it, or put in its place.
    /// Add comes first, so a default (Add 0) changes nothing.
    /// </summary>
    public enum ValueModifyType
    {
        Add,
        Multiply,
        Fix,
    }
}
