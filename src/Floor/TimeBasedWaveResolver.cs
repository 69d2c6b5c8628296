/*
 * Runs a survival countdown of duration seconds while replaying the wave timeline. The countdown
 * refreshes the goal text every half second, tinting the number white, yellow or red and shaking
 * it near the end; when it expires it stops the director, kills all observable enemies, resolves
 * the floor and destroys this component. A replay loop restarts the director each time it stops.
 * Both share a token from a source made on floor ready, which OnDestroy cancels along with
 * clearing the goal text.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Threading;
using UI.Clock;
using UnityEngine;
using UnityEngine.Playables;

namespace Floor
{
    public class TimeBasedWaveResolver : BaseWaveResolver
    {
        [SerializeField] 
        private float duration = 60f;
        
        private PlayableDirector _director;
        private CancellationTokenSource _cancellationTokenSource;

        public override void OnFloorReady()
        {
            base.OnFloorReady();
            // The same PlayableDirector component the base class holds as Director.
            _director = GetComponent<PlayableDirector>();

            _cancellationTokenSource = new CancellationTokenSource();
            StartSurvivalWave(_cancellationTokenSource.Token).Forget();
            MonoSingleton<GoalUI>.Instance.ShowGoalText("UI_Survive", 0);
        }

        private async UniTaskVoid StartSurvivalWave(CancellationToken token)
        {
            var timer = 0f;

            async UniTask Updater()
            {
                float startTime = Time.time;
                while ((Time.time - startTime) < duration)
                {
                    // Example: duration 60 and 41.3 s elapsed give ceil(18.7) = 19, shown yellow;
                    // 55.2 s elapsed give 5, shown red and shaking.
                    var timeLeft = Mathf.CeilToInt(duration - (Time.time - startTime));
                    
                    MonoSingleton<GoalUI>.Instance.ShowGoalText("UI_Survive", timeLeft);

                    // Thresholds are inclusive, so exactly 10 is red and exactly 20 is yellow.
                    if (timeLeft <= 10)
                        MonoSingleton<GoalUI>.Instance.SetGoalCountColor(Color.red);
                    else if (timeLeft <= 20)
                        MonoSingleton<GoalUI>.Instance.SetGoalCountColor(Color.yellow);
                    else
                        MonoSingleton<GoalUI>.Instance.SetGoalCountColor(Color.white);

                    if (timeLeft <= 5)
                        MonoSingleton<GoalUI>.Instance.ShakeGoalText();
                    else
                        MonoSingleton<GoalUI>.Instance.StopShakeGoalText();

                    await UniTask.Delay(TimeSpan.FromSeconds(0.5f), cancellationToken: token);
                }
                
                if (!token.IsCancellationRequested)
                {
                    _director.Stop();
                    foreach (var entity in MonoSingleton<EntityManager>.Instance.ObservableEnemies)
                        entity.Kill();
                    Resolve();
                    Destroy(this);
                    
                    // Cancelling stops the replay loop at once, and clearing the field keeps
                    // OnDestroy from touching the disposed source.
                    _cancellationTokenSource?.Cancel();
                    _cancellationTokenSource?.Dispose();
                    _cancellationTokenSource = null;
                }
            }
            
            Updater().Forget();

            while (timer < duration && !token.IsCancellationRequested)
            {
                _director.Play();
                await UniTask.WaitUntil(() => _director.state != UnityEngine.Playables.PlayState.Playing, cancellationToken: token);
                timer += Time.deltaTime;
            }

            // Resolution here happens only if the loop ended without cancellation.
            if (!token.IsCancellationRequested)
            {
                Resolve();
                Destroy(this);
            }
        }

        private void OnDestroy()
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();

            if(MonoSingleton<GoalUI>.IsExist)
                MonoSingleton<GoalUI>.Instance.ShowGoalText("", 0);
        }
    }
}
