/*
 * Pause-menu quit button: submitting opens a confirmation modal. Confirming exits the application
 * when the active scene is NewMenu; anywhere else it leaves the networked session and loads
 * NewMenu.
 */
using _02.Scripts.Lobby;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace _02.Scripts.GameMenu
{
    public class QuitButton : UIFlatButton
    {
        protected override void OnSubmit()
        {
            // The second callback runs on confirm. The third one only pops the top UI.
            ModalManager.ShowModal("UI_QuitRoom", OnConfirm, UIStackManager.PopUI);
        }

        private static void OnConfirm()
        {
            UIStackManager.PopUI();
            
            if (SceneManager.GetActiveScene().name == "NewMenu")
            {
                Application.Quit();
                return;
            }
            
            CustomNetworkManager.SetDisconnectNormally();

            if (NetworkServer.active)
            {
                NetworkManager.singleton.StopHost();
            }
            
            NetworkManager.singleton.StopClient();
            SceneLoader.LoadScene("NewMenu", true);
        }
    }
}
