/*
 * Builds a localized, reactive label for the current progress. It shows the floor number while in
 * the underworld and the day number otherwise. The label updates when the language, day or floor
 * changes. It also gives the raw number that such a label would show.
 */
using R3;

namespace Helpers
{
    public static class DayFloorString
    {
        public static ReadOnlyReactiveProperty<string> Value
        {
            get
            {
                // With no day manager there is nothing to watch, so a fixed label showing day 0 is
                // returned.
                if (!DayCycleManager.IsExist)
                    return new ReactiveProperty<string>(LanguageManager.Text("StigmaScript_Day").Format("0"))
                        .ToReadOnlyReactiveProperty();
                // Without the underworld only the day is shown, and the label is rebuilt on each
                // language or day change.
                if (!Floor.Underworld.IsExist)
                    return LanguageManager.ObservableLanguage.CombineLatest(
                            DayCycleManager.Instance.DayCountReactive,
                            (_, day) => LanguageManager.Text("StigmaScript_Day").Format(day.ToString()))
                        .ToReadOnlyReactiveProperty();
                // Underworld mode shows the floor number and otherwise the day number. The combined
                // language value is only used as a trigger.
                return Floor.Underworld.Instance.IsUnderworld.CombineLatest(LanguageManager.ObservableLanguage,
                        Floor.Underworld.Instance.CurrentFloor, DayCycleManager.Instance.DayCountReactive,
                        (isUnderworld, _, floor, day) =>
                            LanguageManager.Text(isUnderworld ? "StigmaScript_Floor" : "StigmaScript_Day")
                                .Format(isUnderworld ? floor.ToString() : day.ToString()))
                    .ToReadOnlyReactiveProperty();
            }
        }

        /// <summary>
        /// Formats a number the caller supplies, not the current one. Only the floor-or-day wording
        /// and the language react to changes, so GetValue(3) reads as floor 3 in the underworld and
        /// day 3 outside it.
        /// </summary>
        public static ReadOnlyReactiveProperty<string> GetValue(uint floor)
        {
            if (!Floor.Underworld.IsExist)
                return new ReactiveProperty<string>(LanguageManager.Text("StigmaScript_Day").Format(floor.ToString()))
                    .ToReadOnlyReactiveProperty();
            return Floor.Underworld.Instance.IsUnderworld.CombineLatest(
                    LanguageManager.ObservableLanguage,
                    (isUnderworld, _) => LanguageManager.Text(isUnderworld ? "StigmaScript_Floor" : "StigmaScript_Day")
                        .Format(floor.ToString()))
                .ToReadOnlyReactiveProperty();
        }

        /// <summary>
        /// Keeps the same priority as Value: the floor number while in the underworld, and
        /// otherwise the day count.
        /// </summary>
        public static uint GetCurrentValue()
        {
            if (Floor.Underworld.IsExist && Floor.Underworld.Instance.IsUnderworld.CurrentValue)
                return Floor.Underworld.Instance.CurrentFloor.CurrentValue;

            // With neither source present the result is 0, which matches the fixed day-0 label
            // from Value.
            if (!DayCycleManager.IsExist) return 0;
            return (uint)DayCycleManager.Instance.DayCountReactive.CurrentValue;
        }
    }
}
