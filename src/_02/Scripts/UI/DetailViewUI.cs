/*
 * Scene-scoped singleton that shows a detail panel while the LocalTraitCheck action is held. The
 * IsOpen reactive property drives its own CanvasGroup's alpha and raycast blocking. Update sets it
 * on press and clears it on release, and also switches raycast blocking on the extra canvas
 * groups.
 */
using R3;
using UnityEngine;

namespace _02.Scripts.UI
{
    [SingletonLifeTime(LifeTime.Scene)]
    public class DetailViewUI : MonoSingleton<DetailViewUI>
    {
        [SerializeField] private CanvasGroup[] canvasGroups;

        public ReactiveProperty<bool> IsOpen { get; } = new();
        
        private CanvasGroup _canvasGroup; 

        protected override void Awake()
        {
            base.Awake();
            _canvasGroup = GetComponent<CanvasGroup>();
            
            _canvasGroup.alpha = 0f;
            
            // The R3 ReactiveProperty sends its current value on subscribe, so the false start
            // value also turns raycast blocking off; AddTo(this) ends the subscription with this
            // component.
            IsOpen
                .Subscribe(isOpen =>
                {
                    _canvasGroup.alpha = isOpen ? 1 : 0;
                    _canvasGroup.blocksRaycasts = isOpen;
                })
                .AddTo(this);
        }

        private void Update()
        {
            if (Controls.Instance.Etc.LocalTraitCheck.WasPressedThisFrame())
            {
                IsOpen.Value = true;
                // The extra groups only have their raycast blocking switched; their alpha is left
                // as it is.
                foreach (var cg in canvasGroups)
                {
                    cg.blocksRaycasts = true;
                }
            }

            if (Controls.Instance.Etc.LocalTraitCheck.WasReleasedThisFrame())
            {
                IsOpen.Value = false;
                foreach (var cg in canvasGroups)
                {
                    cg.blocksRaycasts = false;
                }
            }
        }
    }
}
