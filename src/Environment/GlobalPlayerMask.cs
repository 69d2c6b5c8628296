/*
 * Animates the global shader float _GlobalPlayerMask, which any shader reading that name sees, and
 * resets it to 0 on each scene load.
 */
using Cysharp.Threading.Tasks;
using JetBrains.Annotations;
using LitMotion;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Environment {
    public static class GlobalPlayerMask {
        private static readonly int ShaderPropertyId = Shader.PropertyToID("_GlobalPlayerMask");

        /// <summary>
        /// Unity calls this once at startup with no scene object, so the handler is added a single
        /// time.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        static void Initialize() {
            SceneManager.sceneLoaded += (_, _) => {
                Shader.SetGlobalFloat(ShaderPropertyId, 0);
            };
        }
        
        public static async UniTask TurnOnAsync() {
            // Goes from 1 down to 0 over 0.5 with sine easing, starting at 1 whatever the current
            // value is.
            await LMotion.Create(1f, 0f, 0.5f).WithEase(Ease.InOutSine).Bind(t => Shader.SetGlobalFloat(ShaderPropertyId, t)).GetAwaiter();
        }

        public static async UniTask TurnOffAsync() {
            // The reverse tween, from 0 up to 1.
            await LMotion.Create(0f, 1f, 0.5f).WithEase(Ease.InOutSine).Bind(t => Shader.SetGlobalFloat(ShaderPropertyId, t)).GetAwaiter();
        }
    }
}
