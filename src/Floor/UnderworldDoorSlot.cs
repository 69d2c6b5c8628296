/*
 * Holds the transform slots used to place underworld doors, and decides when the "Door_Hell" entry
 * may appear among the candidate doors. Once all players are present, DoorRatioController watches
 * the unique badge and the current floor. While a trial badge is held, that door stays filtered
 * out until its mission is complete and a randomly drawn number of floor changes has passed.
 * Finishing the mission draws that count again, so the door shows up a few floors later.
 */
using System.Linq;
using Badges.Trial;
using Badges.Trial.OvercomeConditions;
using Cysharp.Threading.Tasks;
using CyvaVan.Data;
using R3;
using UnityEngine;
using ZLinq;

namespace Floor
{
    public class UnderworldDoorSlot : MonoBehaviour
    {
        public UnderworldDoorSlots[] doorSlots;
        
        /// <summary>
        /// Counts slot groups, not the individual transforms inside them.
        /// </summary>
        public int MaxDoorCount => doorSlots.Length;
    }

    [System.Serializable]
    public class UnderworldDoorSlots
    {
        public Transform[] slots;
    }

    public class DoorRatioController : System.IDisposable
    {
        public void Initialize()
        {
            // The subscriptions are made only after every player is present, because the badge and
            // floor singletons are read there.
            PlayerManager.WaitForAllPlayersAsync().ContinueWith(InitializeBadgeSubscription);
        }

        private void InitializeBadgeSubscription()
        {
            _ = NetworkSingleton<BadgeHolder>.Instance.UniqueBadge
                .Subscribe(OnBadgeChanged);

            _ = NetworkSingleton<Underworld>.Instance.CurrentFloor
                .Subscribe(OnFloorChanged);

            // The float range is cast to uint, which truncates, so values 2.0 to 5.0 give a count
            // of 2 to 4, and 5 only at exactly 5.0. For example, 3.7 becomes 3.
            _remainingFloorCount = (uint)Random.Range(_remainingFloorCountRange.x, _remainingFloorCountRange.y);
        }
        
        private void OnBadgeChanged(Badge badge)
        {
            // Disposing the previous bag stops listening to the old badge's mission whenever the
            // badge changes.
            _disposableBag?.Dispose();
            _disposableBag = null;

            //if badge is trial badge
            if (badge is TrialBadge trialBadge)
            {
                _disposableBag = new();
                _currentBadge.Value = trialBadge;

                if (trialBadge.Condition == null)
                {
                    Debug.LogError(
                        $"TrialBadge {trialBadge.Data.Id} does not have a valid condition.");
                    return;
                }

                // DisposableBag is a struct, and Nullable.Value returns a copy, so the bag is
                // copied into a local, passed by ref, and then stored back.
                var bag = _disposableBag.Value;
                trialBadge.Condition.IsMissionComplete
                    .Subscribe(OnMissionCompleteChanged)
                    .AddTo(ref bag);
                _disposableBag = bag;
            }
            else
                _currentBadge.Value = null;
        }

        private void OnMissionCompleteChanged(bool isComplete)
        {
            // Completing the mission starts a new countdown, so the door stays hidden for that
            // many more floor changes.
            if (isComplete)
            {
                _remainingFloorCount = (uint)Random.Range(_remainingFloorCountRange.x, _remainingFloorCountRange.y);
            }
        }
        
        private void OnFloorChanged(uint floor)
        {
            // The count stops at zero instead of wrapping around the uint.
            if (_remainingFloorCount > 0)
                _remainingFloorCount--;
        }
        
        public ValueEnumerable<ZLinq.Linq.Where<TEnumerator, System.Collections.Generic.KeyValuePair<string, int>>, System.Collections.Generic.KeyValuePair<string, int>> Process<TEnumerator>(
            ValueEnumerable<TEnumerator, System.Collections.Generic.KeyValuePair<string, int>> source)
            where TEnumerator : struct, ZLinq.IValueEnumerator<System.Collections.Generic.KeyValuePair<string, int>>, allows ref struct
        {
            // The check counts as complete when there is no trial badge, when the badge has no
            // condition (null is not false), or when its mission is done.
            var isMissionComplete = _currentBadge.CurrentValue == null || _currentBadge.CurrentValue.Condition?.IsMissionComplete.CurrentValue != false;
            // Every other door passes. "Door_Hell" passes only if both the completion check and
            // the zero floor count hold.
            return source.Where(door => (Database.Search<Data.Underworld.Door>(door.Key).Id != "Door_Hell") || (isMissionComplete && _remainingFloorCount == 0));
        }
        
        ReactiveProperty<TrialBadge>
            _currentBadge = new ReactiveProperty<TrialBadge>(null);

        private DisposableBag? _disposableBag;


        
        private Vector2 _remainingFloorCountRange = new(2, 5);
        private uint _remainingFloorCount;
        public void Dispose()
        {
            _currentBadge.Dispose();
            _disposableBag?.Dispose();
        }
    }
}
