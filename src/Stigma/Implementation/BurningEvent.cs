/*
 * Defines a day-floor stigma that lasts the number of days in its first data parameter.
 */
namespace Stigma.Implementation
{
    public class BurningEvent : DayFloorStigma
    {
        protected override string UpgradeId => "Stigma_BurningEvent";
        protected override int DurationInDays => (int)Data.Params[0];
        
        protected override void OnRpcApply()
        {
        }
    }
}
