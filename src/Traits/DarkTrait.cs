/*
 * Traits that can evolve once a mission is complete. The non-generic base holds the completion
 * flag and a progress value held at or below 1. It also handles completion: notify the owner, let
 * a king player pick the evolution, raise a game event, then have the server tell clients to run
 * the same handler. DarkTrait<T> owns a Mission<T> that is rebuilt whenever the owner changes. Its
 * MissionState setter writes the mission state and, for int, float and bool, sends the value to
 * non-server clients through the typed RPCs.
 */
using R3;
using UnityEngine;
using Mirror;
using System;
using Data.Traits;
using CyvaVan.Data;
using Scripts.Missions;

namespace Traits
{
    public abstract class DarkTrait : Trait
    {
        public ReactiveProperty<bool> IsMissionComplete { get; } = new(false);
        public ReactiveProperty<float> MissionProgress { get; } = new(0);

        public abstract event Action OnMissionCompleted;
        public abstract void ForceCompleteMission();

        /// <summary>
        /// Looked up by the trait's data id on every access.
        /// </summary>
        public DarkTraitEvolution EvolutionData => Database.Search<DarkTraitEvolution>(Data.Id);
        /// <summary>
        /// Evolution becomes possible exactly when the mission completes.
        /// </summary>
        public override ReadOnlyReactiveProperty<bool> IsCanEvolve => IsMissionComplete;

        protected override void Awake()
        {
            base.Awake();

            // Passing MissionProgress as state lets the lambda stay static. Any value above 1 is
            // written back as 1, for example 1.4 becomes 1. That write fires the subscription
            // again with 1, which passes unchanged. Values below 0 are not changed.
            MissionProgress.Subscribe(MissionProgress, static (x, missionProgress) =>
            {
                if (x > 1)
                {
                    missionProgress.Value = 1;
                }
            }).AddTo(this);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            IsMissionComplete.Dispose();
            MissionProgress.Dispose();
        }

        /// <summary>
        /// Runs on the server when the mission completes and on clients through RpcOnComplete. The
        /// flag is set before the owner is notified, and progress is forced to 1 whatever the
        /// objective's own normalisation gave.
        /// </summary>
        protected virtual void OnComplete()
        {
            IsMissionComplete.Value = true;
            
            if (Owner)
                Owner.DarkConditionComplete(this);

            MissionProgress.Value = 1;

            if (Player && Player.IsKing)
            {
                NetworkSingleton<EvolutionHolder>.Instance.Select(this);
            }
            
            if (Owner)
                GameEvent.Invoke(new InGameEvent.Player.DarkTraitEvolution{Owner = Owner,  Trait = this});

            // Only the server broadcasts, so a client running this from the RPC does not send it
            // again.
            if (NetworkServer.active)
                RpcOnComplete();
        }

        /// <summary>
        /// ServerCallback stops clients from sending; the active-server check keeps a host from
        /// reapplying a value it already set.
        /// </summary>
        [ServerCallback]
        [ClientRpc]
        protected void RpcSyncMissionStateInt(int value)
        {
            if (NetworkServer.active)
                return;

            // The value is applied only if this trait's state type is int; otherwise the message
            // is ignored.
            if (this is DarkTrait<int> darkTraitInt)
                darkTraitInt.MissionState = value;
        }

        [ServerCallback]
        [ClientRpc]
        protected void RpcSyncMissionStateFloat(float value)
        {
            if (NetworkServer.active)
                return;

            if (this is DarkTrait<float> darkTraitFloat)
                darkTraitFloat.MissionState = value;
        }

        [ServerCallback]
        [ClientRpc]
        protected void RpcSyncMissionStateBool(bool value)
        {
            if (NetworkServer.active)
                return;

            if (this is DarkTrait<bool> darkTraitBool)
                darkTraitBool.MissionState = value;
        }

        [ServerCallback]
        [ClientRpc]
        private void RpcOnComplete()
        {
            // A host already ran OnComplete as the server, so it skips the second run.
            if (NetworkServer.active)
                return;

            OnComplete();
        }
    }

    public abstract class DarkTrait<T> : DarkTrait
    {
        /// <summary>
        /// Created in OnRpcOwnerChanged; the event accessors, MissionState and ForceCompleteMission
        /// all use it, so they need an owner to have been set first.
        /// </summary>
        private Mission<T> _mission;

        public override event Action OnMissionCompleted
        {
            add { _mission.OnCompleted += value; }
            remove { _mission.OnCompleted -= value; }
        }

        protected abstract T InitialState { get; }

        protected abstract bool MissionObjective(T state);
        /// <summary>
        /// Called with every state value through the subscription made in OnRpcOwnerChanged. It
        /// returns nothing, so an override has to write MissionProgress itself.
        /// </summary>
        protected abstract void GetNormalizedMissionProgress(T state);

        public T MissionState
        {
            get => _mission.State.Value;

            set
            {
                // Writes are ignored unless the trait is Permanent and enabled, so no state is
                // synced either.
                if (TraitType != TraitType.Permanent)
                    return;

                if (IsDisabled)
                    return;

                _mission.State.Value = value;

                // The type of T picks the RPC; any other T is updated only locally. On a client
                // that applies a synced value, the RPC call sends nothing because ServerCallback
                // stops it.
                var type = typeof(T);
                if (type == typeof(int))
                {
                    if (this is DarkTrait<int> darkTraitInt)
                        RpcSyncMissionStateInt(Convert.ToInt32(darkTraitInt.MissionState));
                }
                else if (type == typeof(float))
                {
                    if (this is DarkTrait<float> darkTraitFloat)
                        RpcSyncMissionStateFloat(Convert.ToSingle(darkTraitFloat.MissionState));
                }
                else if (type == typeof(bool))
                {
                    if (this is DarkTrait<bool> darkTraitBool)
                        RpcSyncMissionStateBool(Convert.ToBoolean(darkTraitBool.MissionState));
                }
            }
        }

        protected override void OnRpcOwnerChanged()
        {
            // A new owner starts a fresh mission from InitialState; the previous mission is
            // disposed first.
            _mission?.Dispose();

            _mission = new Mission<T>(InitialState, MissionObjective);
            _mission.OnCompleted += OnComplete;
            _mission.State.Subscribe(GetNormalizedMissionProgress);
        }

        public override void ForceCompleteMission()
        {
            // Does nothing once complete; otherwise completes the mission and sets progress
            // straight to 1.
            if (IsMissionComplete.Value)
                return;

            _mission.ForceComplete();
            MissionProgress.Value = 1;
        }
    }
}
