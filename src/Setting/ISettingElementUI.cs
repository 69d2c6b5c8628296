namespace Setting
{
    /// <summary>
    /// A settings row bound to one setting element.
    /// </summary>
    public interface ISettingElementUI<T> where T : ISettingElement
    {
        T Element { get; }
        void Initialize(T element);
    }
}
