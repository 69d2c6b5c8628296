/*
 * Opens the public, inspector-set url through Application.OpenURL when Open is called.
 */
using UnityEngine;
using UnityEngine.EventSystems;


namespace TitleMenu.MainMenu
{
    public class OpenLinkInBrowser : MonoBehaviour
    {
        public string url;

        public void Open()
        {
            Application.OpenURL(url);
        }
    }
}
