using UnityEngine;
using UnityEngine.Events;

namespace TitleMenu.MainMenu
{
    /// <summary>
    /// GameObject의 Unity 라이프사이클 이벤트를 UnityEvent로 노출하여
    /// 인스펙터에서 UI 코드 없이 이벤트 처리를 쉽게 할 수 있게 해주는 컴포넌트
    /// </summary>
    public class GameObjectEventProxy : MonoBehaviour
    {
        /// <summary>
        /// Each event fires from its matching Unity message, so Awake, OnEnable and Start run in
        /// that order.
        /// </summary>
        public UnityEvent onAwakeEvent;
        public UnityEvent onStartEvent;
        public UnityEvent onEnableEvent;
        public UnityEvent onDisableEvent;
        public UnityEvent onDestroyEvent;

        private void Awake() => onAwakeEvent.Invoke();
        private void Start() => onStartEvent.Invoke();
        private void OnEnable() => onEnableEvent.Invoke();
        private void OnDisable() => onDisableEvent.Invoke();
        private void OnDestroy() => onDestroyEvent.Invoke();
    }
}
