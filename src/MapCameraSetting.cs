/// <summary>
/// Map camera modes. Default is zero and HalfBoundPlayer, the last, is four.
/// </summary>
public enum MapCameraSetting
{
    Default,
    FollowPlayer,
    Fixed ,
    None,
    HalfBoundPlayer,
}
