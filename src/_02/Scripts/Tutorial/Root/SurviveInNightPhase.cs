/*
 * Night survival tutorial step: it fades the light to night, spawns monsters at a fixed interval
 * up to a cap, and runs the attack, roll and kill-all sub-phases. Spawning stops when the roll
 * sub-phase ends. Ending the step fades back to day.
 */
using CyvaVan.Data;
using LitMotion;
using R3;
using UnityEngine;
using Random = UnityEngine.Random;

namespace _02.Scripts.Tutorial.Root
{
    public class SurviveInNightPhase : PhaseQueue, IRootPhase, IUIPhase
    {
        [SerializeField] private string phaseName = "Phase_SurviveInNight";
        [SerializeField] private LightController lightController;
        [SerializeField] private Color dayColor;
        [SerializeField] private Color nightColor;
        [SerializeField] private LivingEntity monsterPrefab;
        [SerializeField] private AttackMonsterPhase attackMonsterPhase;
        [SerializeField] private RollPhase rollPhase;
        [SerializeField] private KillAllMonstersPhase killAllMonstersPhase;
        [SerializeField] private float spawnMonsterInterval = 1f;
        [SerializeField] private int maxMonsterCount = 5;
        private bool _isSpawnMonster = false;
        private float _lastSpawnTime;

        public string RootPhaseName => phaseName;
        
        protected override void Awake()
        {
            base.Awake();
            // Starts the light intensity at zero so the night fade-in ramps it from 0 to 1.
            LightingManager.Instance.UpdateLightIntensities(0f);
        }

        protected override void OnStartPhase()
        {
            _isSpawnMonster = true;
            SetLightColor(nightColor);
            LMotion.Create(0f, 1f, 1f).Bind(LightingManager.Instance.UpdateLightIntensities);
            rollPhase.OnEnd += OnRollPhaseEnd;
            RunPhaseQueue(attackMonsterPhase, rollPhase, killAllMonstersPhase);
        }

        private void OnRollPhaseEnd()
        {
            _isSpawnMonster = false;
        }

        private void Update()
        {
            if (!IsRunning)
                return;
            
            // The comparison is strict: with an interval of 1 and a last spawn at 10.0, a frame at
            // 11.0 skips and one at 11.02 spawns. The last spawn time starts at 0, so the first
            // spawn comes once Time.time exceeds the interval.
            if (!_isSpawnMonster || Time.time - _lastSpawnTime <= spawnMonsterInterval)
                return;

            _lastSpawnTime = Time.time;
            SpawnMonster();
        }

        private void SpawnMonster()
        {
            var aliveMonsterCount = EntityManager.Instance.ObservableEnemies.Count;

            // With the default cap of 5, five live enemies block spawning. The count covers
            // everything in ObservableEnemies.
            if (aliveMonsterCount >= maxMonsterCount)
                return;
                
            // Picks a random direction on a circle of radius 8 around the origin.
            var spawnPos = Random.insideUnitCircle.normalized * 8f;
            NetworkPoolManager.Get(monsterPrefab, spawnPos, Quaternion.identity);
        }

        private void SetLightColor(Color color)
        {
            // Tweens over one second from the light's current color, so it works from any starting
            // color.
            LMotion.Create(lightController.GetColor(), color, 1f).Bind(x => 
            {
                lightController.SetColor(x);
            });
        }

        protected override void OnEndPhase()
        {
            SetLightColor(dayColor);
            LMotion.Create(1.0f, 0.0f, 1.0f).Bind(LightingManager.Instance.UpdateLightIntensities);
            rollPhase.OnEnd -= OnRollPhaseEnd;
        }
    }
}
