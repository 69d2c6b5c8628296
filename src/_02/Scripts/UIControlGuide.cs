/*
 * Scene-scoped control hint bar. Callers add and remove pairs of an input action and a guide key,
 * and each pair is counted, so a hint added by several sources is shown once and stays until every
 * add has a matching remove. Any change to the pairs, to the top UI or to the input type calls
 * UpdateUI. That slides the bar in when a UI is on top and out when none is, then rebuilds the
 * pooled ActionGuide entries for the actions bound for the current input type. Click callbacks are
 * registered in ActionGuide's static registry.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using R3;
using UnityEngine;
using UnityEngine.InputSystem;

namespace _02.Scripts
{
    [SingletonLifeTime(LifeTime.Scene)]
    public class UIControlGuide : MonoSingleton<UIControlGuide>
    {
        [SerializeField] private ActionGuide actionGuidePrefab;
        [SerializeField] private LanguageText guideText;
        [SerializeField] private RectTransform rectTransform;

        /// <summary>
        /// Input action mapped to guide key mapped to how many callers currently want that hint
        /// shown.
        /// </summary>
        private readonly Dictionary<InputAction, Dictionary<string, uint>> _controlGuide = new();

        private CancellationSource _cancellationSource;
        private IManagedUI _lastUI;
        private InputType _lastInputType;

        public void AddGuide(InputAction action, string guide, Action onGuideClick = null)
        {
            if (!_controlGuide.TryGetValue(action, out var guides))
            {
                guides = new Dictionary<string, uint>();
                _controlGuide[action] = guides;
            }

            if (onGuideClick != null)
            {
                ActionGuide.AddActionCallback(action, onGuideClick);
            }

            // The first add gives a count of 1 and a second add of the same pair gives 2.
            guides.TryAdd(guide, 0);
            guides[guide]++;

            UpdateUI();
        }
        
        public void RemoveGuide(InputAction action, string guide, Action onGuideClick = null)
        {
            if (!_controlGuide.TryGetValue(action, out var guides))
            {
                return;
            }

            if (!guides.TryGetValue(guide, out var count))
            {
                return;
            }

            if (onGuideClick != null)
            {
                ActionGuide.RemoveActionCallback(action, onGuideClick);
            }

            // A count of 2 drops to 1 and the hint stays; at 1 the key is removed, and the
            // action's inner dictionary stays even when empty.
            if (count == 1)
            {
                guides.Remove(guide);
            }
            else
            {
                guides[guide]--;
            }

            UpdateUI();
        }

        public void SetGuideText(string text)
        {
            guideText.SetKey(text);
        }

        public void ClearGuideText()
        {
            guideText.SetKey(string.Empty);
        }

        private void UpdateUI()
        {
            if (_lastUI == null)
            {
                Hide().Forget();
            }
            else
            {
                Show().Forget();
            }

            ClearKeyGuides();

            foreach (var (action, guides) in _controlGuide)
            {
                foreach (var (guide, count) in guides)
                {
                    if (count == 0) continue;
                    
                    // Hints for actions with no binding for the current input type, keyboard or
                    // gamepad for example, are left out.
                    if (!InputManager.HasBinding(action, _lastInputType))
                    {
                        continue;
                    }
                    
                    // Entries come from the pool under the template's parent, and the template
                    // object stays in that same parent.
                    var instance = PoolManager.Get(actionGuidePrefab, actionGuidePrefab.transform.parent);

                    instance.SetKeyGuide(action, guide);

                    instance.gameObject.SetActive(true);
                }
            }
        }

        private void ClearKeyGuides()
        {
            // The template and inactive children are skipped, so only visible entries are released
            // back to the pool.
            foreach (Transform activeObject in actionGuidePrefab.transform.parent)
            {
                if (activeObject == actionGuidePrefab.transform) continue;
                if (!activeObject.gameObject.activeSelf) continue;

                PoolManager.Release(activeObject.gameObject);
            }
        }

        protected override void Awake()
        {
            base.Awake();
            _cancellationSource = new CancellationSource(this);
            
            // The component is passed as state so the lambdas capture nothing; both subscriptions
            // end with this component through AddTo(this).
            UIStackManager.TopUI
                .Subscribe(this, (x, state) =>
                {
                    state._lastUI = x;
                    state.UpdateUI();
                })
                .AddTo(this);
            
            InputManager.InputType
                .Subscribe(this, (x, state) =>
                {
                    state._lastInputType = x;
                    
                    state.UpdateUI();
                })
                .AddTo(this);
        }

        private async UniTaskVoid Show()
        {
            // A running slide is cancelled first, and the new one starts from the current y, so a
            // show that interrupts a hide continues from where it stopped, over 0.2 s.
            _cancellationSource.Cancel();

            await LMotion.Create(rectTransform.anchoredPosition.y, 0, 0.2f)
                .WithEase(Ease.OutCubic)
                .BindToAnchoredPositionY(rectTransform)
                .ToUniTask(cancellationToken: _cancellationSource.Token);
        }

        private async UniTaskVoid Hide()
        {
            _cancellationSource.Cancel();

            // Slides down by the bar's own height; an 80 px tall bar ends at y -80.
            await LMotion.Create(rectTransform.anchoredPosition.y, -rectTransform.rect.height, 0.2f)
                .WithEase(Ease.InCubic)
                .BindToAnchoredPositionY(rectTransform)
                .ToUniTask(cancellationToken: _cancellationSource.Token);
        }
    }
}
