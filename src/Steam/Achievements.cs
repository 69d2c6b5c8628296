/*
 * Wraps Steam achievements so that each one has a Steam id and a localized display name. A fixed
 * set of them is declared as static fields.
 */
using R3;
using Steamworks.Data;

namespace Steam
{
    public class AchievementData
    {
      
        /// <summary>
        /// Calls LanguageManager.Text for the id again each time the observable language emits, so
        /// the name follows language changes. The id also serves as the text key.
        /// </summary>
        public ReadOnlyReactiveProperty<string> Name;
        public readonly string NameId;

        /// <summary>
        /// Builds a new Steamworks Achievement from the id on every access. Unlock triggers it.
        /// </summary>
        public Achievement Achievement => new Achievement(NameId);
        
        public AchievementData(string nameId)
        {
            NameId = nameId;

            Name = LanguageManager.ObservableLanguage.Select(x => LanguageManager.Text(NameId)).ToReadOnlyReactiveProperty();
        }
    
        public void Unlock()
        {
            Achievement.Trigger(true);
        }
        
      
    }
   
    
    /// <summary>
    /// Each field is created when the class is first used, which also subscribes its name to
    /// language changes. Every id must match both a Steam achievement name and a localization key.
    /// </summary>
    public static class Achievements
    {
        
        public static AchievementData ACH_VIP = new AchievementData("ACH_VIP");
        public static AchievementData ACH_VVIP = new AchievementData("ACH_VVIP");
        
        public static AchievementData ACH_Assemble = new AchievementData("ACH_Assemble");
        public static AchievementData ACH_BetterTogether = new AchievementData("ACH_BetterTogether");
        
        public static AchievementData ACH_Skullcrusher = new AchievementData("ACH_Skullcrusher");
        public static AchievementData ACH_Demolded = new AchievementData("ACH_Demolded");
        public static AchievementData ACH_KingSlayer = new AchievementData("ACH_KingSlayer");
        
        public static AchievementData ACH_Treasure = new AchievementData("ACH_Treasure");
        
        public static AchievementData ACH_Haven = new AchievementData("ACH_Haven");
        public static AchievementData ACH_Hell = new AchievementData("ACH_Hell");
        
        public static AchievementData ACH_TheEnd = new AchievementData("ACH_TheEnd");
        public static AchievementData ACH_Spaceship = new AchievementData("ACH_Spaceship");
        
        public static AchievementData ACH_TheRock = new AchievementData("ACH_TheRock");
        
        public static AchievementData ACH_PebbleKnight = new AchievementData("ACH_PebbleKnight");
    }
}
