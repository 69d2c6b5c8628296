/*
 * Backs key-binding settings for one InputAction, limited to one binding group ("PC" or
 * "Gamepad"). The read-only base only carries IDs and has no-op persistence. The rebindable
 * subclass clears group overrides on reset, and stores or loads every override of the action as
 * JSON in PlayerPrefs under NameID. Rebind runs one interactive rebind at a time through the
 * static IsRebinding flag, with game and UI input disabled while it waits. A cancel restores the
 * old path. A successful bind is checked against other rebindable bindings in the same map, and a
 * modal decides how the conflict is settled. The four small subclasses only fix the group.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Setting
{
    public class ReadOnlyControlSettingElement : ISettingElement
    {
        public string NameID { get; }
        public string DescriptionID { get; }
        public InputAction Action { get; }
        public string Group { get; }

        public ReadOnlyControlSettingElement(string nameID, string descriptionID, InputAction action, string group)
        {
            NameID = nameID;
            DescriptionID = descriptionID;
            Action = action;
            Group = group;
        }

        /// <summary>
        /// No-ops, so read-only rows are skipped by reset, load and save passes.
        /// </summary>
        public virtual void Reset() { }
        public virtual void Load() { }
        public virtual void Save() { }
    }

    public class ControlSettingElement : ReadOnlyControlSettingElement
    {
        /// <summary>
        /// Static, so it is shared by every row: a rebind on any element blocks new rebinds
        /// everywhere, and the UI reads it too.
        /// </summary>
        public static bool IsRebinding;
        /// <summary>
        /// Held statically so a new Rebind or CancelCurrentRebind can cancel whichever operation is
        /// running.
        /// </summary>
        static InputActionRebindingExtensions.RebindingOperation _currentRebindOperation;

        public ControlSettingElement(string nameID, string descriptionID, InputAction action, string group)
            : base(nameID, descriptionID, action, group) { }

        public override void Reset()
        {
            // Only bindings tagged with this group lose their overrides, so resetting keyboard
            // keys leaves gamepad overrides alone; a binding with null groups is treated as not
            // matching.
            for (var i = 0; i < Action.bindings.Count; i++)
            {
                var binding = Action.bindings[i];
                if (binding.groups?.Contains(Group) ?? false)
                {
                    Action.RemoveBindingOverride(i);
                }
            }
        }

        public override void Load()
        {
            var json = PlayerPrefs.GetString(NameID, null);
            // A missing or blank entry means nothing was saved, and the current overrides are
            // kept.
            if (string.IsNullOrWhiteSpace(json)) return;
            Action.LoadBindingOverridesFromJson(json);
        }

        public override void Save()
        {
            // The first binding in the group supplies the key that is reported; with none, index
            // is -1 and the key is empty. The JSON saved below holds the overrides of every group
            // of the action.
            var index = Action.bindings.IndexOf(x => x.groups.Contains(Group));
            var key = index >= 0 ? Action.bindings[index].effectivePath : "";
            StatisticCollector.Collect("keyRebind", new {action = Action.name, inputType = Group, key});
            PlayerPrefs.SetString(NameID, Action.SaveBindingOverridesAsJson());
        }

        public async UniTask Rebind()
        {
            // Only the first binding of the group is rebound; if the action has none in this
            // group, nothing happens.
            var index = Action.bindings.IndexOf(x => x.groups.Contains(Group));
            if (index == -1)
                return;

            // Any running operation is cancelled, then this call waits until that rebind's finally
            // clears IsRebinding.
            _currentRebindOperation?.Cancel();
            
            while (IsRebinding)
                await UniTask.Yield();

            IsRebinding = true;

            // The UI input module is switched off so the key pressed for the binding is not also
            // taken as UI navigation or submit; its prior state is kept so it is re-enabled only
            // if it was on.
            var currentEventSystem = EventSystem.current;
            var inputModule = currentEventSystem != null ? currentEventSystem.currentInputModule : null;
            var wasInputModuleEnabled = inputModule != null && inputModule.enabled;

            try
            {
                var oldBinding = Action.bindings[index].effectivePath;
                InputControl newBinding = null;
                Controls.Instance.Disable();
                Action.Disable();

                if (inputModule != null)
                {
                    inputModule.enabled = false;
                }

                // Escape, Start and Select cancel the rebind and cannot become bindings. Magnitude
                // must exceed 0.2 so small stick drift is ignored. After a match the operation
                // waits 0.1 s for a better candidate.
                var rebindOperation = Action.PerformInteractiveRebinding(index)
                    .WithCancelingThrough("<Keyboard>/escape")
                    .WithCancelingThrough("<Gamepad>/start")
                    .WithCancelingThrough("<Gamepad>/select")
                    .WithControlsExcluding("<Keyboard>/escape")
                    .WithControlsExcluding("<Gamepad>/start")
                    .WithControlsExcluding("<Gamepad>/select")
                    .WithTargetBinding(index)
                    .WithoutIgnoringNoisyControls()
                    .WithMatchingEventsBeingSuppressed()
                    .WithMagnitudeHavingToBeGreaterThan(0.2f)
                    .WithBindingGroup(Group)
                    .OnMatchWaitForAnother(0.1f);

                _currentRebindOperation = rebindOperation;

                var tcs = new UniTaskCompletionSource();

                rebindOperation.OnComplete(operation =>
                {
                    var selectedControl = operation.selectedControl;
                    var canceled = operation.canceled;

                    // A completion without a control, or one that picked the generic anyKey, is
                    // handled like a cancel and restores the old path.
                    if (selectedControl == null)
                    {
                        RevertBinding(index, oldBinding);
                        tcs.TrySetResult();
                        return;
                    }

                    if (canceled || selectedControl.name == "anyKey")
                    {
                        RevertBinding(index, oldBinding);
                        newBinding = null;
                    }
                    else
                    {
                        newBinding = selectedControl;
                    }

                    tcs.TrySetResult();
                });

                rebindOperation.OnCancel(_ =>
                {
                    RevertBinding(index, oldBinding);
                    newBinding = null;
                    tcs.TrySetResult();
                });

                rebindOperation.Start();

                var cts = new CancellationTokenSource();
                // The monitor cancels a gamepad rebind on keyboard Escape, and a keyboard rebind
                // on gamepad Start or Select; cts stops it once the operation finishes.
                var monitorTask = MonitorCrossGroupCancellationAsync(rebindOperation, Group, cts.Token);
                monitorTask.Forget();

                await tcs.Task;

                cts.Cancel();
                cts.Dispose();
                rebindOperation.Dispose();
                _currentRebindOperation = null;

                if (inputModule != null && wasInputModuleEnabled)
                {
                    inputModule.enabled = true;
                }
                
                // All control maps are turned back on except Player, which stays off while the
                // settings menu is in use.
                Controls.Instance.Enable();
                Controls.Instance.Player.Disable();
                
                // On cancel, refreshing the cache raises OnCacheUpdated, which puts the old
                // binding back on the row's label.
                if (newBinding == null)
                {
                    InputManager.CacheControls();
                    return;
                }

                await UniTask.Delay(100);

                InputAction conflictAction = null;
                int conflictIndex = -1;

                // Searches the same action map for the first other binding that matches the new
                // control and is tagged with both this group and "Rebindable"; the binding just
                // set is skipped.
                foreach (var action in Action.actionMap.actions)
                {
                    for (var i = 0; i < action.bindings.Count; i++)
                    {
                        if (action == Action && i == index) continue;

                        var binding = action.bindings[i];
                        if (InputControlPath.Matches(binding.effectivePath, newBinding)
                            && binding.groups.Contains(Group) && binding.groups.Contains("Rebindable"))
                        {
                            conflictAction = action;
                            conflictIndex = i;
                            break;
                        }
                    }

                    if (conflictAction != null)
                        break;
                }

                if (conflictAction != null)
                {
                    // For Gamepad, confirming gives the conflicting binding this binding's old
                    // path (a swap) and saves that row; declining reverts. For PC, declining
                    // reverts and confirming leaves both on the same key. Any other group returns
                    // without caching or saving.
                    switch (Group)
                    {
                        case "Gamepad":
                            if (await ModalManager.ShowModalAsync("UI_AlreadyInUseGamepad"))
                            {
                                if (string.IsNullOrEmpty(oldBinding))
                                {
                                    conflictAction.RemoveBindingOverride(conflictIndex);
                                }
                                else
                                {
                                    conflictAction.ApplyBindingOverride(conflictIndex, oldBinding);
                                }

                                SaveActionBinding(conflictAction, Group);
                            }
                            else
                            {
                                RevertBinding(index, oldBinding);
                            }

                            await UniTask.Yield();
                            break;
                        case "PC":
                            if (!await ModalManager.ShowModalAsync("UI_AlreadyInUseKeyboard"))
                            {
                                RevertBinding(index, oldBinding);
                                await UniTask.Yield();
                            }
                            break;
                        default:
                            return;
                    }
                }

                // Reached after a successful bind, resolved or not, so labels refresh and
                // overrides are stored.
                InputManager.CacheControls();
                Save();
            }
            finally
            {
                // Runs on every exit, including early returns and exceptions, so later Rebind
                // calls never wait forever in the loop above.
                _currentRebindOperation = null;
                IsRebinding = false;
            }
        }

        public static void CancelCurrentRebind()
        {
            _currentRebindOperation?.Cancel();
        }

        static async UniTaskVoid MonitorCrossGroupCancellationAsync(
            InputActionRebindingExtensions.RebindingOperation operation,
            string currentGroup,
            CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Yield with the token throws OperationCanceledException once cts is
                    // cancelled, and the empty catch swallows it to end the loop quietly.
                    await UniTask.Yield(cancellationToken);

                    if (currentGroup == "Gamepad")
                    {
                        if (Keyboard.current?.escapeKey.wasPressedThisFrame == true)
                        {
                            operation.Cancel();
                            return;
                        }
                    }
                    else if (currentGroup == "PC" && Gamepad.current != null)
                    {
                        if (Gamepad.current.startButton.wasPressedThisFrame ||
                            Gamepad.current.selectButton.wasPressedThisFrame)
                        {
                            operation.Cancel();
                            return;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        void RevertBinding(int index, string oldBinding)
        {
            // An empty old path means there was no override to restore, so the override is removed
            // instead of applying an empty path.
            if (string.IsNullOrEmpty(oldBinding))
            {
                Action.RemoveBindingOverride(index);
            }
            else
            {
                Action.ApplyBindingOverride(index, oldBinding);
            }
        }

        /// <summary>
        /// Saves the first ControlSettingElement registered in Settings with the same action and
        /// group; if none matches, nothing is saved.
        /// </summary>
        static void SaveActionBinding(InputAction action, string group)
        {
            foreach (var sectionElement in Settings.SectionElements.Values)
            {
                foreach (var element in sectionElement)
                {
                    if (element is not ControlSettingElement controlElement) continue;
                    if (controlElement.Action != action || controlElement.Group != group) continue;

                    controlElement.Save();
                    return;
                }
            }
        }
    }

    public class KeyboardReadOnlyControlSettingElement : ReadOnlyControlSettingElement
    {
        public KeyboardReadOnlyControlSettingElement(string nameID, string descriptionID, InputAction action)
            : base(nameID, descriptionID, action, "PC") { }
    }

    public class GamePadReadOnlyControlSettingElement : ReadOnlyControlSettingElement
    {
        public GamePadReadOnlyControlSettingElement(string nameID, string descriptionID, InputAction action)
            : base(nameID, descriptionID, action, "Gamepad") { }
    }

    public class KeyboardControlSettingElement : ControlSettingElement
    {
        public KeyboardControlSettingElement(string nameID, string descriptionID, InputAction action)
            : base(nameID, descriptionID, action, "PC") { }
    }

    public class GamePadControlSettingElement : ControlSettingElement
    {
        public GamePadControlSettingElement(string nameID, string descriptionID, InputAction action)
            : base(nameID, descriptionID, action, "Gamepad") { }
    }
}
