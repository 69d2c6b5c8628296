/*
 * Shows the level at which the local player's next trait slot unlocks, and hides itself once the
 * trait slot count reaches the maximum. It waits for the local player and for the slot-unlock
 * interval stat to be initialized before subscribing to level-up and slot-count changes.
 */
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;

public class LockedTraitUI : MonoBehaviour
{
    [SerializeField] private TMP_Text levelText;
    private Player _player;
    private int _nextUnlockLevel;

    private void Start()
    {
        InitializeAsync().Forget();
    }

    private async UniTaskVoid InitializeAsync()
    {
        var player = await PlayerManager.WaitForLocalPlayerAsync();
        _player = player;
        
        await UniTask.WaitUntil(() => _player.PlayerStat.AddSlotLevel.IsInitialized);
        
        _player.PlayerLevel.OnLevelUp += UpdateUnlockLevel;
        _player.TraitHolder.OnMaxTraitCountChanged += UpdateUI;
        
        UpdateUnlockLevel(_player.PlayerLevel.Level);
        UpdateUI(_player.TraitHolder.MaxTraitCount);
    }

    private void UpdateUnlockLevel(int currentLevel)
    {
        int interval = (int)_player.PlayerStat.AddSlotLevel.Value;
        int remainder = currentLevel % interval;
        // Rounds up to the next multiple of the interval above the current level: level 7 with
        // interval 5 gives remainder 2 and 7 + 3 = 10, and level 10 gives 15.
        _nextUnlockLevel = currentLevel + (remainder == 0 ? interval : interval - remainder);
        
        levelText.text = $"Lv.{_nextUnlockLevel}";
    }

    private void UpdateUI(int maxTraitCount)
    {
        // Hide if max slots reached
        bool isMaxSlots = maxTraitCount >= _player.PlayerStat.MaxSlotCount.Value;
        // The handlers stay subscribed on the player while this object is inactive, so a later
        // slot-count change can show it again.
        gameObject.SetActive(!isMaxSlots);
        
        if (!isMaxSlots)
        {
            // When shown, it is moved to the end of its parent's children, after the other slot
            // elements.
            transform.SetAsLastSibling();
        }
    }

    private void OnDestroy()
    {
        if (_player != null)
        {
            _player.PlayerLevel.OnLevelUp -= UpdateUnlockLevel;
            _player.TraitHolder.OnMaxTraitCountChanged -= UpdateUI;
        }
    }
}
