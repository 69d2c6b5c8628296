/*
 * Declares ready time, tick rate and burn duration parameters. Applying only logs an error with
 * the trait's name, and removal does nothing.
 */
using CyvaVan.Util;
using UnityEngine;

namespace Traits
{
    public class FireCursor : Trait
    {
        #region Properties

        private float ReadyTime => Data.Params[0];
        private float TickRate => Data.Params[1];
        private float BurnDuration => Data.Params[2];

        #endregion

        protected override void OnRpcApply()
        {
            Debug.LogError(GetType().Name + "는 아직 구현되지 않았습니다.");
        }

        protected override void OnRpcRemove()
        {
        }
    }
}
