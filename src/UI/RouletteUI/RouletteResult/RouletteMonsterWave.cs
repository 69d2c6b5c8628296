/*
 * On the server, finds the scene's first WaveRunner and starts a wave. It logs and does nothing
 * when there is no WaveRunner or one is already playing.
 */
using Data.MonsterWaves;
using Floor;
using ZLinq;
using UnityEngine;

namespace UI.RouletteUI.RouletteResult
{
    public class RouletteMonsterWave : RouletteResult
    {
        protected override void CmdApply()
        {
            // FindFirstObjectByType searches the scene on every call.
            var waveRunner = FindFirstObjectByType<WaveRunner>();
            if (waveRunner == null)
            {
                Debug.LogError("WaveRunner not found in the scene");
                return;
            }

            if (waveRunner.IsPlaying)
            {
                Debug.LogWarning("WaveRunner is already playing");
                return;
            }

            waveRunner.StartWave();
        }
    }
}
