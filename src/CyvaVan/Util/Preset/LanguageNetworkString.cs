/*
 * MemoryPack-serializable string that carries only a localization key and resolves it through
 * LanguageManager when GetString is called, so the text follows the language active at that
 * moment.
 */
using MemoryPack;

namespace CyvaVan.Util.Preset
{
    [MemoryPackable]
    public partial struct LanguageNetworkString : INetworkString
    {
        public string Key;

        public LanguageNetworkString(string key)
        {
            Key = key;
        }
        
        public string GetString()
        {
            return global::LanguageManager.Text(Key);
        }
    }
}
