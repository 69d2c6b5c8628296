/// <summary>
/// Plain pair of an Id string and its Text string.
/// </summary>
public struct LanguageData
{
    public string Id;
    public string Text;
}
