/*
 * Shows one badge per active stigma in a grid, kept in step with StigmaHolder's applied and
 * removed events. Awake waits for the local player, then subscribes to both events with
 * subscriptions tied to this object's lifetime. The map from stigma to badge lets a removal find
 * and hide the right badge. Badges are added only once time is running again, and the existing
 * visible badges shake when a new one arrives.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using R3;
using Stigma;
using Scripts.UI;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace UI.StigmaContainer
{
    [SingletonLifeTime(LifeTime.Scene)]
    public class StigmaContainer : MonoSingleton<StigmaContainer>
    {
        [SerializeField] private GridLayoutGroup gridLayoutGroup;
        [FormerlySerializedAs("stigmaUIPrefab")] [SerializeField] private StigmaUI stigmaDataUIPrefab;
        [SerializeField] private Image firstBadgeImage;
        
        /// <summary>
        /// Keyed by stigma instance; holds only stigmas that actually got a badge.
        /// </summary>
        private readonly Dictionary<Stigma.Stigma, StigmaUI> _stigmaUI = new();
        
        protected override async void Awake()
        {
            // The template stays inactive; each copy is activated only after its Stigma is set.
            stigmaDataUIPrefab.gameObject.SetActive(false);
            await PlayerManager.WaitForLocalPlayerAsync();
            Initialize();
        }

        private void Initialize()
        {
            // Without a StigmaHolder no events are subscribed and the grid stays empty.
            if (!NetworkSingleton<StigmaHolder>.IsExist)
                return;
            
            var stigmaHolder = NetworkSingleton<StigmaHolder>.Instance;
            Observable.FromEvent<Stigma.Stigma>(
                    x => stigmaHolder.OnStigmaAppliedEvent += x,
                    x => stigmaHolder.OnStigmaAppliedEvent -= x)
                .Subscribe(AddStigma).AddTo(this);
            Observable.FromEvent<Stigma.Stigma>(
                    x => stigmaHolder.OnStigmaRemovedEvent += x,
                    x => stigmaHolder.OnStigmaRemovedEvent -= x)
                .Subscribe(x =>
            {
                // Stigmas skipped in AddStigma have no entry and are ignored here.
                if (!_stigmaUI.TryGetValue(x, out var stigmaUI))
                    return;
                
                stigmaUI.HideStigmaUI();
                _stigmaUI.Remove(x);
            }).AddTo(this);
        }

        private void AddStigma(Stigma.Stigma stigma)
        {
            // Stigmas flagged for immediate removal never get a badge.
            if (stigma.Data.IsRemoveImmediately)
                return;
            
            // Not awaited; the wait for time to run happens in the background and is cancelled if
            // this object is destroyed.
            AddStigmaUI(stigma).Forget();
        }

        private async UniTask AddStigmaUI(Stigma.Stigma stigma)
        {
            // 시간이 멈춘 상태면 시간이 멈춘 경우에는 시간이 다시 돌아갈 때까지 대기
            await UniTask.WaitUntil(() => Time.timeScale > 0f, PlayerLoopTiming.Update, this.GetCancellationTokenOnDestroy());
            
            if (_stigmaUI.Count > 0)
            {
                foreach (var spawnedStigmaUI in _stigmaUI.Values)
                {
                    // Null entries and hidden badges are skipped, so only visible badges shake.
                    if (spawnedStigmaUI == null || !spawnedStigmaUI.gameObject.activeSelf)
                        continue;
                    
                    spawnedStigmaUI.Shake();
                }
            }

            var ui = Instantiate(stigmaDataUIPrefab, gridLayoutGroup.transform);
            ui.Stigma = stigma;
            ui.gameObject.SetActive(true);
            // Dictionary.Add throws if this stigma is already a key.
            _stigmaUI.Add(stigma, ui);
        }

        public Image GetInfo()
        {
            // With exactly one child the serialized first badge image is returned without
            // searching.
            if (gridLayoutGroup.transform.childCount == 1)
            {
                return firstBadgeImage;
            }
            
            Image image = null; // 차일드의 이미지 반환
            // Each pass overwrites image, so the result is the first Image, inactive ones
            // included, under the last child, or null when the grid has no children.
            foreach (RectTransform child in gridLayoutGroup.transform)
            {
                image = child.GetComponentInChildren<Image>(true);
            }
            return image;
        }
    }
}
