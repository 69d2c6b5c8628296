/*
 * Each frame, a canvas in Screen Space - Camera mode that has no camera is given Define.UICam;
 * checking every frame also catches the camera reference becoming null later.
 */
using UnityEngine;

namespace _02.Scripts
{
    [RequireComponent(typeof(Canvas))]
    public class UICanvasSetter : MonoBehaviour
    {
        private Canvas _canvas;

        private void Start()
        {
            _canvas = GetComponent<Canvas>();
        }

        private void Update()
        {
            if (_canvas.renderMode != RenderMode.ScreenSpaceCamera)
            {
                return;
            }

            if (_canvas.worldCamera == null)
            {
                _canvas.worldCamera = Define.UICam;
            }
        }
    }
}
