namespace Setting
{
    /// <summary>
    /// One stored setting: its name and description keys, and how it is loaded, saved and reset.
    /// </summary>
    public interface ISettingElement
    {
        string NameID { get; }
        string DescriptionID { get; }
        void Reset();
        void Load();
        void Save();
    }
}
