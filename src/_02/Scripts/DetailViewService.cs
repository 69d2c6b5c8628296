/*
 * Turns holding the LocalTraitCheck input into events. Pressing it raises OnEnableDetailView, and
 * releasing it raises OnDisableDetailView, so listeners show details only while the input is held.
 */
using System;

namespace _02.Scripts
{
    [SingletonLifeTime(LifeTime.Network)]
    public class DetailViewService : MonoSingleton<DetailViewService>
    {
        public event Action OnEnableDetailView;
        public event Action OnDisableDetailView;

        private void Start()
        {
            Controls.Instance.Etc.LocalTraitCheck.started += OnDetailViewButtonDown;
            Controls.Instance.Etc.LocalTraitCheck.canceled += OnDetailViewButtonUp;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Unsubscribes from the shared Controls actions so they stop calling into this
            // destroyed service.
            Controls.Instance.Etc.LocalTraitCheck.started -= OnDetailViewButtonDown;
            Controls.Instance.Etc.LocalTraitCheck.canceled -= OnDetailViewButtonUp;
        }

        private void OnDetailViewButtonDown(UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            OnEnableDetailView?.Invoke();
        }

        private void OnDetailViewButtonUp(UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            OnDisableDetailView?.Invoke();
        }
    }
}
