/*
 * Fills the ISettingElement contract with empty name and description keys and with Reset, Load and
 * Save methods that do nothing.
 */
namespace Setting
{
    public class LanguageSettingElement : ISettingElement
    {
        public string NameID => "";
        public string DescriptionID => "";

        public void Reset()
        {
        }

        public void Load()
        {
        }
        
        public void Save()
        {
            
        }
    }
}
