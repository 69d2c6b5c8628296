/*
 * Resume button that closes the topmost UI entry by popping it from the UI stack.
 */
using UnityEngine;

namespace _02.Scripts.GameMenu
{
    public class ResumeButton : UIFlatButton
    {
        protected override void OnSubmit()
        {
            UIStackManager.PopUI();
        }
    }
}
