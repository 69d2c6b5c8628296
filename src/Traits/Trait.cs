/*
 * Base network behaviour for a trait held by a player. It keeps a localized description, a level
 * with derived evolve and roll flags, and the on/off state of the trait's effect. Apply and Remove
 * call the server hook only while NetworkServer is active and the client hook every time. Changes
 * to IsDisabled go through Enable and Disable, which check _isApplied so an effect is not applied
 * or torn down twice. Data stays null until SetParameters runs. A lazily made cancellation token
 * is cancelled on removal or disabling, so subclass async work can stop.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Cysharp.Threading.Tasks;
using CyvaVan.Util;
using LitMotion.Extensions;
using Mirror;
using R3;
using R3.Triggers;
using Scripts;
using Scripts.Util.State;
using UnityEngine;
using ZLinq;
using TraitType = Traits.TraitType;

namespace Traits
{
    public abstract class Trait : NetworkBehaviour
    {
        public event Action OnTraitAdded;
        public event Action OnTraitRemoved;
        public event Action<bool> OnTraitEnableUpdated;

        /// <summary>
        /// Awake subscribes to this state: becoming false calls Enable, becoming true calls
        /// Disable. Apply and Remove skip the effect while it is true.
        /// </summary>
        public readonly State IsDisabled = new State();
        public readonly ReactiveProperty<string> Description = new("");
        public readonly ReactiveProperty<bool> IsActive = new(false);

        protected const float AroundRange = 2f;


        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Set after Apply or Enable and cleared after Remove or Disable. Enable, Disable, SetOwner
        /// and OnDestroy use it to decide whether the effect is currently on.
        /// </summary>
        private bool _isApplied;

        public TraitHolder Owner { get; private set; }
        public Player Player { get; private set; }
        public Data.Traits.Trait Data { get; private set; }
        public TraitInitializer TraitInitializer { get; private set; }
        /// <summary>
        /// Created on first read. ResetCancellationToken cancels and drops it, so the next read
        /// yields a fresh token.
        /// </summary>
        protected CancellationToken TraitCancellationToken => (_cancellationTokenSource ??= GenerateCancellationToken()).Token;

        /// <summary>
        /// Assigned a new value in Awake. As a SyncVar, Mirror copies the server's value to
        /// clients.
        /// </summary>
        [SyncVar] public Ulid Ulid;


        public event Action<bool> OnTraitActivated;
        public event Action OnTraitDeactivated;
        public ReactiveProperty<int> Level { get; private set; } = new(0);
        private TraitType _traitType;
        private LazyAddressable<Sprite> _icon;
        private ReadOnlyReactiveProperty<bool> _isCanEvolve;
        private ReadOnlyReactiveProperty<bool> _isCanRoll;
        public event Action<TraitType> OnTraitTypeChanged;

        /// <summary>
        /// Formats the localized text with Data.Params in invariant culture, highlighted in yellow,
        /// behind a leading space. Any exception during formatting leaves a placeholder text
        /// instead. Only a DarkTrait gets an evolution line appended.
        /// </summary>
        private void UpdateDescription()
        {
            if (Data == null) return;
            string description;
            try
            {
                description = " " + StringFormatterUtility.FormatString(
                    LanguageManager.Text(Data.DescriptionId),
                    Data.Params.Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray(),
                    Color.yellow,
                    new Dictionary<string, string>());
            }
            catch
            {
                description = "IS AN ERROR IN DESCRIPTION";
            }

            if (this is not DarkTrait darkTrait)
            {
                Description.Value = description;
                return;
            }

            //説明文に進化条件を書き加える
            var evolveCondition = LanguageManager.Text("Script_EvolutionCondition") ?? "";
            // Only a Permanent dark trait shows its real evolution condition; other types show it
            // as "???".
            if (_traitType == TraitType.Permanent)
            {
                var parameters = darkTrait.EvolutionData.Params.Select(x => (object)x).ToArray();
                var conditionText = string.Format(LanguageManager.Text(darkTrait.EvolutionData.ConditionId), parameters);

                if (parameters.Length != 0)
                {
                    // The first evolution parameter is the target count, and MissionProgress is
                    // scaled by it. For example, a target of 10 and a progress of 0.35 give
                    // floor(3.5) = 3, shown as "[3/10]".
                    var needProgress = darkTrait.EvolutionData.Params[0];
                    var currentProgress = Mathf.FloorToInt(darkTrait.MissionProgress.Value * needProgress);
                    description += $"\n{evolveCondition}: {conditionText} [{currentProgress}/{needProgress}]";
                }
                else
                {
                    // A condition without parameters has no counter, so only its text follows the
                    // label.
                    description += "\n" + evolveCondition + "- " + conditionText;
                }
            }
            else
            {
                description = description + "\n" + evolveCondition + ": ???";
            }


            Description.Value = description;
        }


        /// <summary>
        /// When no icon is set, each read returns a new placeholder LazyAddressable.
        /// </summary>
        public LazyAddressable<Sprite> Icon
        {
            get => _icon ?? new LazyAddressable<Sprite>("UI_TraitIcon_TemporaryIcon");
            set => _icon = value;
        }

        public virtual ReadOnlyReactiveProperty<bool> IsCanEvolve => _isCanEvolve;
        public virtual ReadOnlyReactiveProperty<bool> IsCanRoll => _isCanRoll;

        /// <summary>
        /// The description is rebuilt before listeners are notified, because a DarkTrait's text
        /// depends on whether its type is Permanent.
        /// </summary>
        public TraitType TraitType
        {
            get => _traitType;
            set
            {
                _traitType = value;

                UpdateDescription();

                OnTraitTypeChanged?.Invoke(value);
            }
        }

        protected virtual void Awake()
        {
            Ulid = Ulid.NewUlid();

            // Data is read lazily here and reads as false until SetParameters has set Data; a
            // 3-star perk can evolve from level 2.
            _isCanEvolve = Level
                .Select(this, (x, state) => state.Data != null && x >= state.Data.StarCount - 1)
                .ToReadOnlyReactiveProperty();
            // Rolling is allowed once the level is 2 or higher.
            _isCanRoll = Level.Select(this, (x, _) => x > 1).ToReadOnlyReactiveProperty();

            // Rebuilds the description whenever the language changes.
            LanguageManager.ObservableLanguage.Subscribe(this, (_, state) => state.UpdateDescription()).AddTo(this);

            // Listeners get the enabled flag, the negation of IsDisabled, before the effect is
            // switched.
            IsDisabled
                .ToReactiveState()
                .ToReadOnlyReactiveProperty()
                .Subscribe(this, (value, state) =>
                {
                    state.OnTraitEnableUpdated?.Invoke(!value);
                    if (!value)
                        state.Enable();
                    else
                        state.Disable();
                })
                .AddTo(this);
        }

        /// <summary>
        /// If the Unity object is already destroyed, this returns a source that is already
        /// cancelled, so awaiting code stops at once.
        /// </summary>
        private CancellationTokenSource GenerateCancellationToken()
        {
            if (!this)
            {
                var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
                cancellationTokenSource.Cancel();
                return cancellationTokenSource;
            }
            else
            {
                // Linked to the component's destroy token and also cancelled on the next scene
                // unload. The handler removes itself after the first unload.
                var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

                void OnSceneUnloaded(UnityEngine.SceneManagement.Scene _)
                {
                    cancellationTokenSource.Cancel();
                    UnityEngine.SceneManagement.SceneManager.sceneUnloaded -= OnSceneUnloaded;
                }

                UnityEngine.SceneManagement.SceneManager.sceneUnloaded += OnSceneUnloaded;
                return cancellationTokenSource;
            }
        }

        /// <summary>
        /// Applies the trait effect and invokes the OnTraitAdded event.
        /// </summary>
        public void Apply()
        {
            // OnTraitAdded fires even for a disabled trait. In that case _isApplied stays false,
            // so clearing IsDisabled later applies the effect through Enable.
            OnTraitAdded?.Invoke();
            if (IsDisabled)
                return;

            // On a host both hooks run: the server hook first, then the client hook.
            if (NetworkServer.active)
                OnCmdApply();
            OnRpcApply();

            _isApplied = true;
        }

        /// <summary>
        /// Removes the trait effect and invokes the OnTraitRemoved event.
        /// </summary>
        public void Remove()
        {
            // The removal event and the holder hook always run. The effect teardown is skipped
            // when the trait is disabled or has no player.
            OnTraitRemoved?.Invoke();
            OnRpcRemoveFromHolder();

            if (IsDisabled || !Player)
            {
                return;
            }

            // Cancelling first stops async work started by the effect before the removal hooks
            // undo it.
            ResetCancellationToken();

            if (NetworkServer.active)
                OnCmdRemove();

            OnRpcRemove();
            // Removing a trait also ends any activation it had.
            this.TriggerDeactivateTrait();

            _isApplied = false;
        }

        /// <summary>
        /// Does nothing when the effect is already on or no player is set. Disable below mirrors
        /// this for turning the effect off.
        /// </summary>
        private void Enable()
        {
            if (_isApplied || !Player)
                return;

            OnEnabled();

            _isApplied = true;
        }

        private void Disable()
        {
            if (!_isApplied || !Player)
                return;

            ResetCancellationToken();
            OnDisabled();

            _isApplied = false;
        }

        private void ResetCancellationToken()
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = null;
        }

        /// <summary>
        /// Called when the trait is applied.
        /// </summary>
        protected virtual void OnRpcApply()
        {
        }

        /// <summary>
        /// Called when the trait is applied.
        /// </summary>
        protected virtual void OnCmdApply()
        {
        }

        protected virtual void OnRpcRemoveFromHolder()
        {
        }

        /// <summary>
        /// Activation from inside the trait, routed as TraitExtension does: by the owning client
        /// (isLocal), else by the server.
        /// </summary>
        protected void TriggerActivateTrait(bool isLasting = false, bool isLocal = true)
        {
            if (isLocal) TraitExtension.TriggerActivateTrait(this, isLasting);
            else TraitExtension.TriggerActivateTraitServer(this, isLasting);
        }
        protected void TriggerActivateTraitServer(bool isLasting = false) => TraitExtension.TriggerActivateTraitServer(this, isLasting);
        protected void TriggerDeactivateTrait() => TraitExtension.TriggerDeactivateTrait(this);
        protected void TriggerDeactivateTraitServer() => TraitExtension.TriggerDeactivateTraitServer(this);

        /// <summary>
        /// The default does what Apply does, minus the event and the _isApplied bookkeeping.
        /// </summary>
        protected virtual void OnEnabled()
        {
            if (NetworkServer.active)
                OnCmdApply();
            OnRpcApply();
        }

        /// <summary>
        /// The default does what Remove does, minus cancellation, deactivation and the events.
        /// </summary>
        protected virtual void OnDisabled()
        {
            if (NetworkServer.active)
                OnCmdRemove();
            OnRpcRemove();
        }


        /// <summary>
        /// Called when the trait is removed.
        /// </summary>
        protected virtual void OnRpcRemove()
        {
        }

        /// <summary>
        /// Called when the trait is removed.
        /// </summary>
        protected virtual void OnCmdRemove()
        {
        }

        /// <summary>
        /// Called when the owner of the trait is changed.
        /// </summary>
        protected virtual void OnRpcOwnerChanged()
        {
        }

        /// <summary>
        /// On an owner change, the old player is passed to IsDisabled.DeActive. Clearing the owner
        /// while the effect is on calls Remove before Player is cleared, so Remove still finds a
        /// player and tears down the effect.
        /// </summary>
        public void SetOwner(Player player)
        {
            if (Player != null && Player != player)
            {
                IsDisabled.DeActive(Player);
            }

            if (player == null && _isApplied)
            {
                Remove();
            }

            Player = player;
            // Uses Unity's null check, so a destroyed player also leaves Owner null.
            Owner = !player ? null : player.TraitHolder;
            OnRpcOwnerChanged();
        }

        /// <summary>
        /// Throws if either argument is missing. After setting Data, it subscribes description
        /// rebuilds to the language, the level and, for a DarkTrait, its mission progress, then
        /// builds the description once.
        /// </summary>
        public virtual void SetParameters(TraitInitializer traitInitializer, Data.Traits.Trait data)
        {
            if (!traitInitializer)
                throw new ArgumentNullException(nameof(traitInitializer));
            Data = data ?? throw new ArgumentNullException(nameof(data));
            if (data.Icon != null) Icon = data.Icon.Path;
            TraitInitializer = traitInitializer;

            LanguageManager.ObservableLanguage.Subscribe(this, (_, state) => state.UpdateDescription()).AddTo(this);
            Level.Subscribe(this, (_, state) => state.UpdateDescription()).AddTo(this);
            if (this is DarkTrait ddt)
                ddt.MissionProgress.Subscribe(this, (_, state) => state.UpdateDescription()).AddTo(this);

            UpdateDescription();
        }

        public Color GetTraitColor() => Data.MainColor;

        public override string ToString()
        {
            // Shows 0 as the id when the object has no NetworkIdentity.
            return $"{Data?.Name} #{(netIdentity != null ? netId : 0)}";
        }

        public void SetActivate(bool isLasting)
        {
            OnTraitActivated?.Invoke(isLasting);
            IsActive.Value = true;
        }

        /// <summary>
        /// On the server, deactivation is also passed on through TriggerDeactivateTraitServer.
        /// </summary>
        public void SetDeactivate()
        {
            OnTraitDeactivated?.Invoke();
            IsActive.Value = false;
            
            if(NetworkServer.active)
                this.TriggerDeactivateTraitServer();
        }


        /// <summary>
        /// The index is zero-based, but the message counts from one: index 3 with three params
        /// gives "4 / 3".
        /// </summary>
        protected float GetParam(int index)
        {
            if (Data.Params.Length <= index)
                throw new IndexOutOfRangeException($"Param index out of range: {index + 1} / {Data.Params.Length}");
            return Data.Params[index];
        }

        /// <summary>
        /// If the component is destroyed while its effect is still on for a player, the effect is
        /// torn down through OnDisabled.
        /// </summary>
        protected virtual void OnDestroy()
        {
            if (Player && _isApplied)
                OnDisabled();
        }
    }
}
