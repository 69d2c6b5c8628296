/// <summary>
/// Names of the data assets that Define.GetDataTable loads, each its Addressables key.
/// </summary>
public enum DataName
{
    CursorDataList
}
