/*
 * Stigma whose state counts down from DurationInDays, one per DayFloorEvent, and whose objective
 * is met at zero or below. For example, with 3 days, the third event meets it.
 */
using System.Diagnostics.CodeAnalysis;
using Helpers;

namespace Stigma
{
    [Weave.Weave, SuppressMessage("Usage", "CA2214")] // weaver will change this
    public abstract class DayFloorStigma : Stigma<int>
    {
        protected abstract int DurationInDays { get; }

        protected override int InitialState => DurationInDays;

        protected override bool ConditionObjective(int state) => state <= 0;

        public override void Apply()
        {
            base.Apply();
            DayFloorEvent.Create(() => { ConditionState--; }).AddTo(RemoveCancellationToken);
        }
    }
}
