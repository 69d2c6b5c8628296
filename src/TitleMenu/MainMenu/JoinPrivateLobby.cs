/*
 * Reads a private lobby code and asks the Steam lobby service to join it.
 */
using Cysharp.Threading.Tasks;
using Steam;
using TMPro;
using UnityEngine;

namespace TitleMenu.MainMenu
{
    public class JoinPrivateLobby : MonoBehaviour
    {
        [SerializeField]
        private VerticalNumberSlider[] roomCode;

        [SerializeField]
        private TMP_InputField inputField;
        
        public void Join()
        {
            // 개수 고정이라 캐싱해도 된다.
            string code = "";

            // On gamepad the code is the slider digits joined in array order, so sliders 4, 0, 7
            // give "407". Otherwise the typed text is used as is.
            if (InputManager.InputType.Value == InputType.Gamepad)
            {
                foreach (VerticalNumberSlider slider in this.roomCode)
                {
                    code += slider.value.Value.ToString();
                }
            }
            else
            {
                code = inputField.text;
            }
            

            SteamManager.Instance.LobbyService.JoinPrivateLobby(code).Forget();
        }
    }
}
