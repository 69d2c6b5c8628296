/*
 * One lobby row whose check image is shown exactly while IsChecked is true.
 */
using R3;
using UnityEngine;
using UnityEngine.UI;

namespace _02.Scripts.Lobby
{
    public class ReadyElementUI : MonoBehaviour
    {
        public Image check;

        public ReactiveProperty<bool> IsChecked { get; } = new(false); 

        private void Awake()
        {
            // R3 pushes the current value on subscribe, so the check starts hidden. The
            // subscription is disposed together with the check image.
            IsChecked.Subscribe(check, (x, state) =>
            {
                state.gameObject.SetActive(x);
            }).AddTo(check);
        }

        public void SetReady(bool ready)
        {
            IsChecked.Value = ready;
        }
    }
}
