/*
 * Statue item event with a time limit run on the server. The timer starts on client start where
 * the object is also the server. If it expires before pickup, a vine entity is spawned, and
 * completing the vine pull forces a pickup by PlayerManager.Daddy's item holder. Every pickup path
 * goes through OnPickup, which runs once, stops the timer and detaches the vine handler before the
 * base pickup.
 */
using UnityEngine;
using Data;
using CyvaVan.Data;
using Entities.Traits;

namespace _02.Scripts.Entity.Item
{
    public class TimedStatueItemEvent : StatueItemEvent
    {
        [SerializeField] private float timeLimit = 10f;
        [SerializeField] private Transform vineTransform;
        [SerializeField] private Transform vineStartTransform;
        
        /// <summary>
        /// Set while the time-attack UI countdown is running, so StartTimer cannot start a second
        /// one and cleanup knows whether to stop it.
        /// </summary>
        private bool _isTimerActive;
        private Vine _currentVine;
        private bool _isPickedUp;

        public override void OnStartClient()
        {
            base.OnStartClient();
            _isPickedUp = false;

            // OnStartClient runs on clients; the isServer check limits the timer to the instance
            // that is also the server.
            if (isServer)
            {
                StartTimer();
            }
        }

        private void StartTimer()
        {
            if (_isTimerActive)
                return;

            _isTimerActive = true;

            NetworkSingleton<TimeAttackUI>.Instance.TimeAttackStart(timeLimit, OnTimerExpired);
        }
        
        private void OnTimerExpired()
        {
            _isTimerActive = false;

            if (_isPickedUp)
                return;

            SpawnVine();
        }

        private void SpawnVine()
        {
            // Without both transforms no vine spawns, and the item can only be picked up normally.
            if (vineTransform == null || vineStartTransform == null)
            {
                return;
            }
            
            var vineEntity = Database.Search<global::Data.Entity>("Entity_InvisibleChain_169").Spawn(vineTransform.position);
            _currentVine = vineEntity.GetComponentInChildren<Vine>();
            
            if (_currentVine != null)
            {
                _currentVine.SetStartPos(vineStartTransform.position);
                _currentVine.OnVinePullCompleted += ForcePickup;
            }
        }

        private void ForcePickup()
        {
            if (!isServer)
                return;

            var args = new ItemEventArgs(Item, PlayerManager.Daddy.ItemHolder);
            OnPickup(this, args);
        }

        protected override void OnPickup(object sender, ItemEventArgs e)
        {
            if (!isServer)
                return;

            // Makes the pickup run only once even if both a player and the vine trigger it.
            if (_isPickedUp)
                return;

            _isPickedUp = true;

            if (_isTimerActive)
            {
                NetworkSingleton<TimeAttackUI>.Instance.StopTimeAttack(false);
                _isTimerActive = false;
            }

            if (_currentVine != null)
            {
                _currentVine.OnVinePullCompleted -= ForcePickup;
            }

            base.OnPickup(sender, e);
        }

        private void OnDestroy()
        {
            if (_isTimerActive && NetworkSingleton<TimeAttackUI>.IsExist)
            {
                NetworkSingleton<TimeAttackUI>.Instance.StopTimeAttack(false);
            }
            
            if (_currentVine != null)
            {
                _currentVine.OnVinePullCompleted -= ForcePickup;
            }
        }
    }
}
