/*
 * A boolean-state stigma keyed by its upgrade id. Its state starts false, and its objective is met
 * once the state is true.
 */
using UnityEngine;
using Data;

namespace Stigma.Implementation
{
    public class DarkTraits : Stigma<bool>
    {
        protected override string UpgradeId => "Stigma_DarkTraits";
        protected override bool InitialState => false;
        protected override bool ConditionObjective(bool state) => state;

        protected override void OnRpcApply()
        {
        }
    }
}
