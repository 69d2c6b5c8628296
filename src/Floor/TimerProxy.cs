/*
 * Runs a countdown through the shared TimeAttackUI while the component is enabled and raises
 * onTimerEnd when it expires. Enabling starts the countdown and disabling stops it, and the
 * _isTimerActive flag keeps repeated starts or stops from reaching the UI twice. With useVine set,
 * expiry spawns a vine entity instead, and onTimerEnd waits until that vine's pull completes.
 */
using Data;
using CyvaVan.Data;
using Mirror;
using UnityEngine;
using UnityEngine.Events;

namespace Floor
{
    public class TimerProxy : NetworkBehaviour
    {
        public UnityEvent<float> onTimerStart = new();
        public UnityEvent<float> onTimerEnd = new();

        [SerializeField] private float timeLimit = 10f;

        [SerializeField] private bool useVine;
        [SerializeField] private Transform vineTransform;
        [SerializeField] private Transform vineStartTransform;

        private bool _isTimerActive;
        private Vine _currentVine;

        private void OnEnable()
        {
            StartTimer();
        }

        private void OnDisable()
        {
            StopTimer();
        }

        private void StartTimer()
        {
            // Repeated calls are ignored until StopTimer clears the flag.
            if (_isTimerActive)
            {
                return;
            }

            _isTimerActive = true;

            if (NetworkSingleton<TimeAttackUI>.IsExist)
            {
                // The UI runs the countdown and calls OnTimerExpired back when timeLimit runs out;
                // if no TimeAttackUI exists, the flag is still set but nothing counts down.
                NetworkSingleton<TimeAttackUI>.Instance.TimeAttackStart(timeLimit, OnTimerExpired);
            }
        }

        private void StopTimer()
        {
            if (!_isTimerActive)
            {
                return;
            }

            _isTimerActive = false;

            if (NetworkSingleton<TimeAttackUI>.IsExist)
            {
                NetworkSingleton<TimeAttackUI>.Instance.StopTimeAttack(false);
            }
        }

        private void OnTimerExpired()
        {
            // Clears the active flag first, so a later OnDisable does not stop the UI countdown a
            // second time.
            StopTimer();

            if (useVine)
            {
                SpawnVine();
                return;
            }

            onTimerEnd?.Invoke(timeLimit);
        }

        private void SpawnVine()
        {
            // Both anchors are needed: the entity spawns at vineTransform and the vine starts at
            // vineStartTransform.
            if (vineTransform == null || vineStartTransform == null)
            {
                return;
            }

            var entityData = Database.Search<Data.Entity>("Entity_InvisibleChain_169");
            var entity = entityData.Spawn(vineTransform.position, Quaternion.identity, null);

            _currentVine = entity.GetComponentInChildren<Vine>();
            if (_currentVine != null)
            {
                _currentVine.SetStartPos(vineStartTransform.position);

                // Subscribed only when a Vine component is found; on the vine path, onTimerEnd is
                // raised from this callback.
                _currentVine.OnVinePullCompleted += OnVinePullCompleted;
            }
        }

        private void OnVinePullCompleted()
        {
            // Only the server raises onTimerEnd on the vine path.
            if (!isServer) return;

            onTimerEnd?.Invoke(timeLimit);
        }
    }
}
