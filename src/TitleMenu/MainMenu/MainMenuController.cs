/*
 * Holds the main menu's button actions and clears game statistics when the menu object wakes.
 */
using UnityEngine;

namespace TitleMenu.MainMenu
{
    public class MainMenuController : MonoBehaviour
    {
        private void Awake()
        {
            GameStatistic.Clear();
        }

        public void Settings()
        {
            // Opens settings through the shared GameMenuUI instance.
            GameMenuUI.Instance.ShowSettings();
        }

        public void Credit()
        {
        }
        
        public void QuitGame()
        {
        }
    }
}
