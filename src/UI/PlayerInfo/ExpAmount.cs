/*
 * Shows a floating +N popup for the local player's experience gains. Once the local player exists,
 * it remembers the last seen experience and turns each rise into a delta for one shared
 * ExpAmountText. Update hides and removes that popup three seconds after the last gain.
 */
using UnityEngine;

namespace UI.PlayerInfo
{
    public class ExpAmount : MonoBehaviour
    {
        private const float DisplayTime = 3f;

        [SerializeField] private ExpAmountText originalExpAmountText;

        private ExpAmountText _expAmountText;
        private int _previousExp = 0;
        private float _timer;

        private void Awake()
        {
            PlayerManager.OnLocalPlayerInitialized += OnLocalPlayerInitialized;
        }

        private void OnDestroy()
        {
            PlayerManager.OnLocalPlayerInitialized -= OnLocalPlayerInitialized;
        }

        private void OnLocalPlayerInitialized()
        {
            Player player = LocalPlayer.Player;

            _previousExp = player.PlayerLevel.Exp;
            player.PlayerLevel.OnExpChanged += OnExpChanged;
            player.PlayerLevel.OnLevelUp += OnLevelUp;
        }

        /// <summary>
        /// Experience after a level-up is counted from zero, so the next change is taken as gained
        /// in full.
        /// </summary>
        private void OnLevelUp(int level)
        {
            _previousExp = 0;
        }

        private void OnExpChanged(int exp)
        {
            // For example, going from 80 to 95 adds 15. A drop is ignored and leaves _previousExp
            // unchanged.
            int deltaExp = exp - _previousExp;
            if (deltaExp < 0)
                return;
            _previousExp = exp;

            // Gains within the display window add to the same popup, and only the first gain
            // creates it and fades it in.
            if (_expAmountText == null)
            {
                _expAmountText = Instantiate(originalExpAmountText, transform);
                _expAmountText.gameObject.SetActive(true);
                _expAmountText.Show();
            }
            _expAmountText.OnExpAdded(deltaExp);
            // Each gain restarts the three-second countdown.
            _timer = DisplayTime;
        }

        private void Update()
        {
            if (_expAmountText == null)
                return;

            _timer -= Time.deltaTime;
            if (_timer > 0)
                return;

            _expAmountText.Hide();
            // The hidden popup is destroyed once its 0.3 s fade ends; the next gain creates a new one.
            Destroy(_expAmountText.gameObject, 0.3f);
            _expAmountText = null;
        }
    }
}
