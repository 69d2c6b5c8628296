/*
 * Runs one callback whenever the day count or the underworld floor changes. It holds a
 * subscription to each source that exists when it is created. A source that is absent at creation
 * is never watched, even if it appears later. Dispose ends both subscriptions.
 */
using System;
using R3;

namespace Helpers
{
    public readonly struct DayFloorEvent : IDisposable
    {
        private readonly Action _onDayFloorEvent;
        private readonly IDisposable _daySubscription;
        private readonly IDisposable _floorSubscription;

        private DayFloorEvent(Action onDayFloorEvent, int skipCount)
        {
            _onDayFloorEvent = onDayFloorEvent;
            _daySubscription = null;
            _floorSubscription = null;
            // Without a day manager the day subscription stays null, and Dispose skips it through
            // the null-conditional call.
            if (DayCycleManager.IsExist)
                _daySubscription = DayCycleManager.Instance.DayCountReactive.Skip(1 + skipCount)
                    .Subscribe(OnDayEvent);
            _floorSubscription = Floor.Underworld.IsExist
                ? Floor.Underworld.Instance.CurrentFloor.Skip(1 + skipCount).Subscribe(OnFloorEvent)
                : null;
        }

        private void OnDayEvent(int day)
        {
            _onDayFloorEvent?.Invoke();
        }

        private void OnFloorEvent(uint floor)
        {
            _onDayFloorEvent?.Invoke();
        }

        public static DayFloorEvent Create(Action onDayFloorEvent, int skipCount = 0)
        {
            return new DayFloorEvent(onDayFloorEvent, skipCount);
        }

        /// <summary>
        /// The subscriptions are reference fields, so disposing any copy of this struct ends the
        /// same subscriptions.
        /// </summary>
        public void Dispose()
        {
            _daySubscription?.Dispose();
            _floorSubscription?.Dispose();
        }
    }
}
