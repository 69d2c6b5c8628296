using Mirror;

namespace UI.SharedPointers
{
    /// <summary>
    /// Shows the players' shared pointers (kept under ResultSharedPointerManager) while one player
    /// chooses for everyone: Show puts up only that player's pointer on every client, and
    /// HideAll takes the pointers down once the choice is made.
    /// </summary>
    [SingletonLifeTime(LifeTime.Scene)]
    public class SharedPointerManager : NetworkSingleton<SharedPointerManager>
    {
        [Server]
        public void Show(Player player)
        {
            foreach (var pointer in ResultSharedPointerManager.Instance.GetComponentsInChildren<ResultSharedPointer>(true))
            {
                if (pointer.connectionToClient == player.connectionToClient)
                {
                    RpcShow(pointer);
                    return;
                }
            }
        }

        [ClientRpc]
        private void RpcShow(ResultSharedPointer shownPointer)
        {
            foreach (var pointer in ResultSharedPointerManager.Instance.GetComponentsInChildren<ResultSharedPointer>(true))
            {
                if (pointer == shownPointer) pointer.Show();
                else pointer.Hide();
            }
        }

        public void HideAll()
        {
            foreach (var pointer in ResultSharedPointerManager.Instance.GetComponentsInChildren<ResultSharedPointer>(true))
                pointer.Hide();
        }
    }
}
