/*
 * Blocks melee, ranged, smash and gravity bullet weapons for all players while counting elapsed
 * time toward the objective. OnCmdApply sends the lock keyed by UpgradeId. OnRpcApply adds each
 * frame's deltaTime to ConditionState until RemoveCancellationToken ends the update. OnRpcRemove
 * unlocks locally with the same key.
 */
using System;
using Cysharp.Threading.Tasks;
using Data.Weapons;
using External.GenericInventory.Scripts;
using Helpers;
using UnityEngine;

namespace Stigma.Implementation
{
    public class LockWeaponUse : Stigma<float>
    {
        protected override string UpgradeId => "Stigma_LockWeaponUse";
        protected override float InitialState => Data.Params[0];
        private float Duration => Data.Params[0];

        /// <summary>
        /// ConditionState holds seconds and starts at Params[0]. TimeSpan's Minutes component is
        /// compared with Duration, so 125 seconds gives 2, which meets a Duration of 2.
        /// </summary>
        protected override bool ConditionObjective(float state)
        {
            // パラメータには分が設定されていることが前提
            return TimeSpan.FromSeconds(state).Minutes >= Duration;
        }

        protected override void OnCmdApply()
        {
            foreach (var playerController in PlayerManager.Players)
            {
                playerController.Player.RpcLockWeapon(UpgradeId, 
                                                      WeaponType.Melee | 
                                                      WeaponType.Ranged | 
                                                      WeaponType.Smash | 
                                                      WeaponType.GravityBullet);
            }
        }

        protected override void OnRpcApply()
        {
            UpdateEventHelper.Create(OnUpdate, PlayerLoopTiming.Update, RemoveCancellationToken);
        }

        protected override void OnRpcRemove()
        {
            foreach (var playerController in PlayerManager.Players)
            {
                playerController.Player.LocalUnLockWeapon(UpgradeId);
            }
        }

        private void OnUpdate()
        {
            ConditionState += Time.deltaTime;
        }
    }
}
