/*
 * Tracks healing received as the mission state of this dark trait, and the mission completes once
 * that total reaches the first evolution parameter. On client-side apply, every copy of the player
 * subscribes to the heal event. Only the local player also takes a pooled overlay, parented to the
 * main camera and aimed at the player's center. Removal undoes these steps in the same order.
 */
using CyvaVan.Util;
using CyvaVan.Util.Event;
using Mirror;
using UnityEngine;

namespace Traits
{
    public class Nearsighted : DarkTrait<float>
    {
        private readonly LazyResource<NearSightedUI> _nearSightedUI = new("Prefab/TraitEffect/NearSighted/Nearsight");

        private NearSightedUI _nearSightedUIInstance;

        protected override float InitialState => 0f;

        /// <summary>
        /// The mission completes once accumulated healing reaches Params[0]; with a target of 50,
        /// heals of 30 then 25 give 55 and complete it.
        /// </summary>
        protected override bool MissionObjective(float state) => state >= EvolutionData.Params[0];


        protected override void GetNormalizedMissionProgress(float state)
        {
            // Clamp01 keeps progress within 0..1 even after the state overshoots the target, so 55
            // of 50 reports 1.
            var normalizedProgress = Mathf.Clamp01(state / EvolutionData.Params[0]);
            MissionProgress.Value = normalizedProgress;
        }

        protected override void OnRpcApply()
        {
            base.OnRpcApply();

            if (!Player)
                return;

            // This subscription is made on every client copy, not only the local one, so
            // OnRpcRemove unsubscribes before its local-player check too.
            Player.OnClientHealTaken += OnClientHealTaken;

            if (!Player.isLocalPlayer)
                return;

            _nearSightedUIInstance = PoolManager.Get(_nearSightedUI.Value, Define.MainCam.transform);
            _nearSightedUIInstance.Target = Player.Center;

            this.TriggerActivateTrait(true);
        }

        private void OnClientHealTaken(HealEvent healEvent)
        {
            // Healing only counts where the server is active and for the permanent trait type;
            // elsewhere the event fires but changes nothing.
            if (TraitType == TraitType.Permanent && NetworkServer.active)
                MissionState += healEvent.HealAmount;
        }

        protected override void OnRpcRemove()
        {
            base.OnRpcRemove();

            if (!Player)
                return;

            Player.OnClientHealTaken -= OnClientHealTaken;

            if (!Player.isLocalPlayer)
                return;

            this.TriggerDeactivateTrait();

            // Guards removal when no overlay was taken from the pool.
            if (!_nearSightedUIInstance)
                return;

            PoolManager.Release(_nearSightedUIInstance);
            _nearSightedUIInstance = null;
        }
    }
}
