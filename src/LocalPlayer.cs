/// <summary>
/// Static shortcuts to the local player's controller, which is null when no PlayerManager exists,
/// and to its attack and player components.
/// </summary>
public static class LocalPlayer
{
    public static PlayerObjectController Controller
    {
        get
        {
            if (!MonoSingleton<PlayerManager>.IsExist)
            {
                return null;
            }

            return PlayerManager.Local;
        }
    }

    public static PlayerAttack PlayerAttack => Controller?.PlayerAttack;
    public static Player Player => Controller?.Player;
}
