using TMPro;
using UnityEngine;

public class Version : MonoBehaviour
{
    private TextMeshProUGUI _versionText;

    // Start is called before the first frame update
    void Start()
    {
        _versionText = GetComponent<TextMeshProUGUI>();
        // Shows the build's Application.version with a "V" prefix.
        _versionText.text = "V" + Application.version;
    }
}
