/*
 * Shows a ping warning while the Mirror client is active and connected and the last round-trip
 * time is over 100 ms. It checks at most about once a second, logs the ping in milliseconds at
 * each check that finds a problem, and hides the warning when a scene is unloaded.
 */
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace _02.Scripts.UI
{
    public class NetworkInfoUI : MonoBehaviour
    {
        [SerializeField] private GameObject pingIssueUI;

        private float _lastWarningTime = 0;
        /// <summary>
        /// LastRtt is in seconds, so 0.1 means 100 ms; the log below multiplies by 1000 for the
        /// same reason.
        /// </summary>
        private static bool IsPingIssue => NetworkClient.active && NetworkClient.isConnected && NetworkTime.LastRtt > 0.1;

        private void Awake()
        {
            pingIssueUI.SetActive(false);
            SceneManager.sceneUnloaded += OnSceneUnloaded;
        }

        private void OnSceneUnloaded(Scene scene)
        {
            pingIssueUI.SetActive(false);
        }

        private void OnDestroy()
        {
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
        }

        private void Update()
        {
            // Throttle: after a check at Time.time 10.0, the next one happens only once the time
            // passes 11.0.
            if (Time.time - _lastWarningTime <= 1.0f)
            {
                return;
            }
            
            pingIssueUI.SetActive(IsPingIssue);
            
            _lastWarningTime = Time.time;

            if (IsPingIssue)
            {
                Debug.LogWarning($"Network not stable. ping time: {(int)(NetworkTime.LastRtt * 1000)}ms");
            }
        }
    }
}
