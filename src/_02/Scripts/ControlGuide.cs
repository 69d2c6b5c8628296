/*
 * Scene-wide list of control hints built from ActionGuide rows. Callers add and remove hint text
 * per input action. Each action and text pair keeps a reference count, so the same hint requested
 * by several sources is shown once and stays until every source removes it. Every change rebuilds
 * all rows from pooled copies of the prefab. The whole panel is shown or hidden by the
 * ControlGuide accessibility setting.
 */
using System;
using System.Collections.Generic;
using R3;
using UnityEngine;
using ZLinq;
using Object = UnityEngine.Object;
using UnityEngine.InputSystem;


namespace _02.Scripts
{
    [SingletonLifeTime(LifeTime.Scene)]
    public class ControlGuide : MonoSingleton<ControlGuide>
    {
        [SerializeField] protected ActionGuide actionGuidePrefab;

        /// <summary>
        /// Action, then hint text, then how many times that text has been added for the action.
        /// </summary>
        private readonly Dictionary<InputAction, Dictionary<string, uint>> _controlGuideCount = new();

        protected override void Awake()
        {
            base.Awake();

            // This subscription is tied to the object's lifetime, like the InputType one
            // below.
            Setting.Settings.Game.Accessibility.ControlGuide.Value.Subscribe(TriggerGuide).AddTo(this);
            // Applies the current setting right away.
            TriggerGuide(Setting.Settings.Game.Accessibility.ControlGuide.Value.Value);
            InputManager.InputType.Subscribe(_ => UpdateUI()).AddTo(this);
        }

        private void TriggerGuide(bool value)
        {
            gameObject.SetActive(value);
        }

        public static void AddGuide(InputAction action, string guide)
        {
            // The static entry points do nothing when no instance exists.
            if (IsExist)
            {
                Instance.AddGuideInternal(action, guide);
            }
        }

        public static void RemoveGuide(InputAction action, string guide)
        {
            if (IsExist)
            {
                Instance.RemoveGuideInternal(action, guide);
            }
        }

        public static void ClearGuides(InputAction action, string guide)
        {
            if (IsExist)
            {
                Instance.ClearGuideInternal(action, guide);
            }
        }

        private void AddGuideInternal(InputAction action, string guide)
        {
            if (!_controlGuideCount.TryGetValue(action, out var guides))
            {
                guides = new Dictionary<string, uint>();
                _controlGuideCount[action]= guides;
            }

            // Adding the same text twice gives a count of 2; one RemoveGuide then leaves it shown
            // with a count of 1.
            guides.TryAdd(guide, 0);
            guides[guide]++;
            UpdateUI();
        }

        /// <summary>
        /// Removes the text no matter what its count is, unlike RemoveGuideInternal.
        /// </summary>
        private void ClearGuideInternal(InputAction action, string guide)
        {
            if (!_controlGuideCount.TryGetValue(action, out var guides))
            {
                return;
            }

            if (guides.ContainsKey(guide))
            {
                guides.Remove(guide);
            }

            UpdateUI();
        }

        private void RemoveGuideInternal(InputAction action, string guide)
        {
            if (!_controlGuideCount.TryGetValue(action, out var guides))
            {
                return;
            }

            if (!guides.TryGetValue(guide, out var value))
            {
                return;
            }

            // At a count of 1 the entry is removed rather than set to 0.
            if (value == 1)
            {
                guides.Remove(guide);
            }
            else
            {
                guides[guide]--;
            }

            UpdateUI();
        }

        private void UpdateUI()
        {
            ClearKeyGuides();
            var isGamepad = InputManager.InputType.Value == InputType.Gamepad;

            // Rows are sorted by the path of each action's first control; an action with no
            // controls sorts by a null path.
            foreach (var (action, guides) in _controlGuideCount.AsValueEnumerable().OrderBy(x => x.Key.controls.FirstOrDefault()?.path))
            {
                // On gamepad, some keyboard actions are shown with a different action's binding.
                // ThrowCharge uses GamepadThrow, and both Pickup and Drop use PickAndDrop.
                var gamepadAction = action;
                if (isGamepad)
                {
                    if (action.name == "ThrowCharge")
                    {
                        gamepadAction = Controls.Instance.Player.GamepadThrow;
                    }
                }

                if (isGamepad)
                {
                    if (action.name is "Pickup" or "Drop")
                    {
                        gamepadAction = Controls.Instance.Player.PickAndDrop;
                    }
                }

                foreach (var (guide, value) in guides)
                {
                    // Zero counts produce no row.
                    if (value == 0)
                    {
                        continue;
                    }

                    // Rows are placed next to the prefab under the same parent, which
                    // ClearKeyGuides clears out.
                    var instance = PoolManager.Get(actionGuidePrefab, actionGuidePrefab.transform.parent);
                    instance.SetKeyGuide(gamepadAction, guide);
                    instance.gameObject.SetActive(true);
                }
            }
        }

        private void ClearKeyGuides()
        {
            foreach (Transform child in actionGuidePrefab.transform.parent)
            {
                // The prefab sits under the same parent as a template and is never released.
                if (child == actionGuidePrefab.transform)
                {
                    continue;
                }

                // Only active children are released.
                if (!child.gameObject.activeSelf)
                {
                    continue;
                }

                PoolManager.Release(child.gameObject);
            }
        }
    }
}
