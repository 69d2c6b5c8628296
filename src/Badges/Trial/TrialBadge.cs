/*
 * Badge paired with a trial condition that is looked up by the badge's own id. Applying it on
 * either the command or the RPC side replaces the condition with a new one, and removal on the RPC
 * side disposes it. When the condition completes, the server applies the linked great badge.
 */
using Badges.Trial.OvercomeConditions;
using CyvaVan.Data;

#pragma warning disable CS0108 // Member hides inherited member; missing new keyword
#pragma warning disable CS0109 // Member does not hide an accessible member; new keyword is not required
namespace Badges.Trial
{
    public abstract class TrialBadge : Badge
    {
        public OvercomeConditionBase Condition { get; private set; }
		/// <summary>
		/// Each read builds a new condition through the database constructor, and conditions
		/// subscribe as they are built, so the previous one is disposed before it is replaced.
		/// </summary>
		private OvercomeConditionBase BaseCondition =>  Database.Search<Data.Badges.OvercomeCondition>(Data.Id).Constructor(this,Data.Params);
		public Data.Badges.Badge GreatBadge => Database.Search<Data.Badges.Badge>(Database.Search<Data.Badges.OvercomeCondition>(Data.Id).GreatBlessingId);

        protected override void OnCmdApply()
        {
            Condition?.Dispose();
            Condition = BaseCondition;
            base.OnCmdApply();
        }
        protected override void OnRpcApply()
        {
            Condition?.Dispose();
            Condition = BaseCondition;
            base.OnRpcApply();
        }
        protected override void OnRpcRemove()
        {
            base.OnRpcRemove();
            Condition?.Dispose();
            Condition = null;
        }
        public void OnConditionCompleted(OvercomeConditionBase condition)
        {
	        NetworkSingleton<BadgeHolder>.Instance.ServerApplyBadge(GreatBadge?.Id ?? string.Empty);
        }
    }
}
