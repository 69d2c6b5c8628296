/*
 * Shows one player stat as text. Once the network manager reports loaded, it fetches the local
 * player's stat of the configured type, subscribes to its changes and shows the current value at
 * once. OnDestroy removes the subscription.
 */
using TMPro;
using UnityEngine;

namespace Inventory
{
    public class StatUI : MonoBehaviour
    {
        [SerializeField] private StatType statType;

        private UpdatableText _updatableText;
        private UpgradableStat _stat;

        private void Awake()
        {
            _updatableText = GetComponentInChildren<UpdatableText>();
        }

        private void Start()
        {
            CustomNetworkManager.RunOnLoaded(() =>
            {
                var playerStat = _stat = LocalPlayer.Player.Stat.GetStat(statType);
                playerStat.OnValueChanged += OnStatChanged;

                OnStatChanged(0, playerStat.Value);
            }, destroyCancellationToken);
        }

        private void OnDestroy()
        {
            // The null check covers a component destroyed before the load callback ran.
            if (_stat != null)
            {
                _stat.OnValueChanged -= OnStatChanged;
            }
        }

        private void OnStatChanged(float _, float newValue)
        {
            // MoveSpeed is shown as its absolute value, so -3 and 3 display the same.
            _updatableText.UpdateText(statType == StatType.MoveSpeed ? Mathf.Abs(newValue).ToF1() : newValue.ToF1());
        }
    }
}
