using UnityEngine;

/// <summary>
/// The game menu of every scene; also opens the settings screen, which registers itself on the UI
/// stack when shown.
/// </summary>
public class GameMenuUI : MonoSingleton<GameMenuUI>
{
    [SerializeField] private Canvas settingCanvas;

    public void ShowSettings()
    {
        settingCanvas.gameObject.SetActive(true);
    }
}
