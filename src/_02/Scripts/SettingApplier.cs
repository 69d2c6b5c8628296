using R3;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering.Universal;

namespace _02.Scripts
{
    [SingletonLifeTime(LifeTime.Application)]
    public class SettingApplier : MonoSingleton<SettingApplier>
    {
        [SerializeField] private AudioMixer audioMixer;

        // Last screen fullscreen state seen by Update, so only actual screen changes are copied.
        private bool _lastScreenFullscreen;

        private void Start()
        {
            _lastScreenFullscreen = Screen.fullScreen;
            SubscribeGraphicSettings();
            SubscribeAudioSettings();
        }

        private void Update()
        {
            // Copies external fullscreen changes, such as a platform shortcut, back into the
            // setting. This is skipped while the settings screen is open so the user's pending
            // choice is not overwritten.
            if (Screen.fullScreen != _lastScreenFullscreen && !SettingCanvas.IsOpened)
            {
                _lastScreenFullscreen = Screen.fullScreen;
                Setting.Settings.Game.Graphic.Fullscreen.Value.Value = Screen.fullScreen;
            }
        }

        private static void SubscribeGraphicSettings()
        {
            Setting.Settings.Game.Graphic.Fullscreen.Value.Subscribe(value => Screen.fullScreen = value);
            Setting.Settings.Game.Graphic.Brightness.Value.Subscribe(value =>
            {
                // Adjust the post exposure for brightness
                GlobalVolume.Instance.TryGetProfile(out ColorAdjustments colorAdjustments);
                if (colorAdjustments != null)
                {
                    // Brightness is written straight into post exposure, so 0 means no exposure
                    // change.
                    colorAdjustments.postExposure.value = value;
                }
            });
            Setting.Settings.Game.Graphic.VSync.Value.Subscribe(value =>
            {
                UnityEngine.QualitySettings.vSyncCount = value ? 1 : 0;
            });
        }

        private static void SubscribeAudioSettings()
        {
            // 100 maps to 0 dB and 50 to about -6 dB. The 0.01 floor yields -80 dB instead of
            // negative infinity from the log of zero.
            Setting.Settings.Game.Audio.Master.Value.Subscribe(value =>
            {
                // Clamp the value to avoid extreme dB values
                value = Mathf.Clamp(value, 0.01f, 100f);

                // Convert the gain to dB using a logarithmic scale
                var volumeInDb =
                    Mathf.Log10(value / 100) * 20; // Ensure 100 gives 0dB

                // Set the volume in the AudioMixer
                MonoSingleton<SettingApplier>.Instance.audioMixer.SetFloat("MasterVolume", volumeInDb);
            });

            Setting.Settings.Game.Audio.Music.Value.Subscribe(value =>
            {
                // Clamp the value to avoid extreme dB values
                value = Mathf.Clamp(value, 0.01f, 100f);

                // Convert the gain to dB using a logarithmic scale
                var volumeInDb =
                    Mathf.Log10(value / 100) * 20; // Ensure 100 gives 0dB

                // Set the volume in the AudioMixer
                MonoSingleton<SettingApplier>.Instance.audioMixer.SetFloat("BgmVolume", volumeInDb);
            });

            Setting.Settings.Game.Audio.Effects.Value.Subscribe(value =>
            {
                // Clamp the value to avoid extreme dB values
                value = Mathf.Clamp(value, 0.01f, 100f);

                // Convert the gain to dB using a logarithmic scale
                var volumeInDb =
                    Mathf.Log10(value / 100) * 20; // Ensure 100 gives 0dB

                // Set the volume in the AudioMixer
                MonoSingleton<SettingApplier>.Instance.audioMixer.SetFloat("SfxVolume", volumeInDb);
            });
        }
    }
}
