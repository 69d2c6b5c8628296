/*
 * Shows the demo notice modal first and opens the room popup only from its callback.
 */
using _02.Scripts;

namespace TitleMenu.MainMenu
{
    public class ConfirmDemoRoomPopup : RoomPopup
    {
        public override void Show()
        {
            ModalManager.ShowModal("UI_DemoNotification", () =>
            {
                base.Show();
            });
        }
    }
}
