/*
 * Shows the local player's level in the TextMeshPro component on the same object, and hooks the
 * level-up event once the local player has been initialized.
 */
using TMPro;
using UnityEngine;

namespace _02.Scripts.UI.PlayerInfo
{
    public class LocalPlayerLevelText: MonoBehaviour
    {
        private TextMeshProUGUI _text;
        
        private void Awake()
        {
            _text = GetComponent<TextMeshProUGUI>();
            PlayerManager.OnLocalPlayerInitialized += OnLocalPlayerInitialized;
        }

        private void OnDestroy()
        {
            // The static event outlives this component, so its handler is removed here.
            PlayerManager.OnLocalPlayerInitialized -= OnLocalPlayerInitialized;
            if (PlayerManager.LocalPlayer) PlayerManager.LocalPlayer.PlayerLevel.OnLevelUp -= OnLevelUp;
        }
        
        private void OnLocalPlayerInitialized()
        {
            // The handler is attached and the current level applied at once, so the text is right
            // before the first level-up.
            PlayerManager.Local.Player.PlayerLevel.OnLevelUp += OnLevelUp;
            OnLevelUp(PlayerManager.Local.Player.PlayerLevel.Level);
        }
        
        private void OnLevelUp(int level)
        {
            _text.text = level.ToString();
        }
    }
}
