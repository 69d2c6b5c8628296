/*
 * Opens a feedback form in the browser, with the running game's version string placed into the {0}
 * slot of the form's query string by ZString.Format.
 */
using Cysharp.Text;
using UnityEngine;

namespace TitleMenu.MainMenu
{
    public class OpenFeedbackLinkInBrowser : MonoBehaviour
    {
        private const string URL =
            "https://docs.google.com/forms/d/e/FEEDBACK_FORM_ID/viewform?usp=pp_url&entry.884353562={0}";

        public void Open()
        {
            string versionString = Versions.Version.VersionString;
            Application.OpenURL(ZString.Format(URL, versionString));
        }
    }
}
