/*
 * Declares the Stigma_AllTraitLock stigma, which has an int condition state and its own overrides
 * for the initial state and the objective.
 */
using System;

namespace Stigma.Implementation
{
    public class AllTraitLock : Stigma<int>
    {
        protected override int InitialState
        {
            get { throw new NotImplementedException(); }
        }

        protected override string UpgradeId => "Stigma_AllTraitLock";

        protected override bool ConditionObjective(int state)
        {
            throw new NotImplementedException();
        }
    }
}
