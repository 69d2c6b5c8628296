/*
 * Opens the private serialized url through Application.OpenURL whenever Open is called.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace TitleMenu.MainMenu
{
    public class OpenURL : MonoBehaviour
    {
        [SerializeField] private string url;

        public void Open()
        {
            Application.OpenURL(url);
        }
    }
}
