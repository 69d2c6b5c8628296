/*
 * Typed layer of the trial conditions. It owns a Mission built from the initial state and the
 * derived MissionObjective test, and exposes that mission's state as MissionState. It forwards
 * completion subscribers to the mission and routes every state change to OnMissionProgressUpdated.
 * Derived classes raise MissionState from their own event handlers.
 */
#pragma warning disable CS0108 // Member hides inherited member; missing new keyword
#pragma warning disable CS0109 // Member does not hide an accessible member; new keyword is not required
using R3;
using Scripts.Missions;
using System;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;
namespace Badges.Trial.OvercomeConditions
{
    public abstract class OvercomeConditionBase<T> : OvercomeConditionBase
    {
        /// <summary>
        /// Derived classes add their subscriptions here by ref; the bag is disposed together with
        /// the mission.
        /// </summary>
        protected DisposableBag DisposableBag;
        private readonly Mission<T> _mission;
        private T InitialState { get; }
        public override event Action OnMissionCompleted
        {
            add => _mission.OnCompleted += value;
            remove => _mission.OnCompleted -= value;
        }
        public T MissionState
        {
            get => _mission.State.Value;
            protected set => _mission.State.Value = value;
        }

        protected OvercomeConditionBase(TrialBadge trialBadge, T initialState, float[] conditionParams) : base(trialBadge, conditionParams)
        {
            InitialState = initialState;
            _mission = new Mission<T>(InitialState, MissionObjective);
            // OnComplete marks the condition as done and notifies the owning trial badge.
            _mission.OnCompleted += OnComplete;

            _mission.State.Subscribe(OnMissionProgressUpdated);
        }
        public override void Dispose()
        {
            base.Dispose();
            DisposableBag.Dispose();
            _mission.Dispose();
        }

        protected abstract bool MissionObjective(T state);
        protected abstract void OnMissionProgressUpdated(T state);
    }
}
