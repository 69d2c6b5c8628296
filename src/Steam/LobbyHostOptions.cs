namespace Steam
{
    /// <summary>
    /// How a hosted lobby is opened: public, or private behind a join code (generated when hosting).
    /// </summary>
    public class LobbyHostOptions
    {
        public bool IsPublic;
        public string Password;
    }
}
