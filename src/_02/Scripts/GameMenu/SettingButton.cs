/*
 * Button that shows the settings canvas by activating its GameObject on submit. It never hides the
 * canvas again.
 */
using UnityEngine;

namespace _02.Scripts.GameMenu
{
    public class SettingButton : UIFlatButton
    {
        [SerializeField] private Canvas settingCanvas;

        protected override void OnSubmit()
        {
            settingCanvas.gameObject.SetActive(true);
        }
    }
}
