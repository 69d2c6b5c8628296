/*
 * Casts a monster attack that either summons weighted-random minions or teleports the caster.
 * Execute rolls the teleport chance, passes the choice to the animator, sets Status to Attacking
 * and, on the server, starts the animation. OnAttack plays the sound and replaces the cancellation
 * source, then runs SpawnOrTeleportAsync in the background. The end of the attack, death and each
 * new Execute all cancel that source, which stops any spawn or warp that is still waiting.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using Data;
using CyvaVan.Data;
using Mirror;
using Movements;
using UnityEngine;
using ZLinq;

namespace Attacks
{
    public class SpawnAttack : Attack, IWithData<MonsterEntity>
    {
        /// <summary>
        /// Compared with an int counter, so a fractional count rounds up: 2.5 gives rounds 0, 1 and
        /// 2.
        /// </summary>
        [SerializeField] private float _spawnCount = 3;
        [SerializeField] List<SpawnData> _spawnDatas = new();
        /// <summary>
        /// Compared with UnityEngine.Random.value, which lies in [0, 1], so 0.333 teleports on
        /// about one Execute in three.
        /// </summary>
        [SerializeField] private float _teleportChance = 0.333f;
        /// <summary>
        /// The sum of the weights, computed in Start and used as the upper bound of each roll.
        /// Later edits to _spawnDatas are not reflected.
        /// </summary>
        private float _totalWeight;

        private FlipByAgent _flipByAgent;
        private CancellationTokenSource _attackCancellationTokenSource;
        [SerializeField] protected SoundEnum _soundEnum;
        /// <summary>
        /// Holds the Execute roll until OnAttack, so the action matches the animation variant that
        /// was chosen.
        /// </summary>
        private bool _isTeleport;
        private NetworkTransformBase _networkTransformBase;
        [SerializeField] private Effect _teleportEffect;

        private MonsterEntity _data;

        public MonsterEntity Data
        {
            get => _data ?? (_data = Database.Search<MonsterEntity>(CurrentEntity.Data.Id));
            set => _data = value;
        }

        [System.Serializable]
        private struct SpawnData
        {
            public Entity Entity;
            public float Weight;
        }

        protected override void Awake()
        {
            base.Awake();
            _networkTransformBase = GetComponent<NetworkTransformBase>();
            // Cancels the background task when the attack ends, so pending spawns or a pending
            // warp stop.
            OnAttackEndEvent += _ =>
            {
                Debug.Log("OnAttackEndEvent");
                _attackCancellationTokenSource?.Cancel();
            };
        }

        private void Start()
        {
            _flipByAgent = GetComponent<FlipByAgent>();
            _totalWeight = _spawnDatas.AsValueEnumerable().Sum(x => x.Weight);
        }

        private void OnDrawGizmosSelected()
        {
        }

        protected override void OnDead(AttackEvent attackEvent)
        {
            base.OnDead(attackEvent);
            _attackCancellationTokenSource?.Cancel();
        }

        public override void Execute(Vector2 direction)
        {
            // Ignores new requests while an attack is running or cooling down.
            if (Status is AttackStatus.Attacking or AttackStatus.Cooldown)
                return;

            _isTeleport = UnityEngine.Random.value < _teleportChance;
            // Sends 1 to the animator for the teleport variant and 0 for the spawn variant.
            AttackAnimation.SetAttackValue(_isTeleport ? 1f : 0f);

            Status = AttackStatus.Attacking;

            _attackCancellationTokenSource?.Cancel();
            OnStartAttack();
            if (NetworkServer.active)
                AttackAnimation?.OnAttack();
            // Faces opposite to the given direction.
            _flipByAgent.WatchAttackDirection(-direction);
        }

        protected override void OnAttack(Vector2 direction)
        {
            if (_soundEnum != SoundEnum.None)
            {
                MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
                {
                    SoundEnum = _soundEnum,
                    Volume = 1f,
                    MinDistance = 3f,
                    Position = transform.position
                });
            }

            _attackCancellationTokenSource?.Cancel();
            // Linked to destroyCancellationToken, so destroying the object also stops the task.
            _attackCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            SpawnOrTeleportAsync().Forget();
        }

        private async UniTask SpawnOrTeleportAsync()
        {
            if (!_isTeleport)
            {
                for (int i = 0; i < _spawnCount; i++)
                {
                    // Weighted pick. With weights 1 and 3 the total is 4. A roll of 2.5 becomes
                    // 1.5 after the first entry, which is still above 0, then -1.5 after the
                    // second, which selects the second entry. With every weight at 0 the roll is 0
                    // and the first entry is chosen.
                    var randomValue = UnityEngine.Random.Range(0f, _totalWeight);
                    foreach (var spawnData in _spawnDatas)
                    {
                        randomValue -= spawnData.Weight;
                        if (!(randomValue <= 0f)) continue;
                        // Each spawn waits 100 ms, so the summons appear one after another.
                        await UniTask.Delay(100, false, PlayerLoopTiming.Update,
                            _attackCancellationTokenSource.Token);
                        // Stops if the caster has gone during the wait.
                        if (CurrentEntity == null)
                            return;
                        // A random angle turned into a unit direction for the drop.
                        var angle = UnityEngine.Random.Range(0f, 360f);
                        var x = Mathf.Cos(angle * Mathf.Deg2Rad);
                        var y = Mathf.Sin(angle * Mathf.Deg2Rad);
                        var direction = new Vector2(x, y);
                        MonoSingleton<EntityManager>.Instance.DropEntity(spawnData.Entity,
                            CurrentEntity.transform.position, direction, 0.5f,
                            0.3f,
                            summonType: SummonType.Monster);
                        // One spawn per round, so a round never spawns more than one entity.
                        break;
                    }
                }
            }
            else
            {
                var dicrection = UnityEngine.Random.insideUnitCircle.normalized;

                // The destination is an offset of AttackRange from the monster's current position.
                var destionation = CurrentEntity.transform.position +
                                   (Vector3)dicrection * CurrentEntity.Stat.AttackRange.Value;

                // The effect appears at both the origin and the destination a full second before
                // the move.
                PoolManager.Get(_teleportEffect.gameObject, CurrentEntity.transform.position,
                    Quaternion.identity);
                PoolManager.Get(_teleportEffect.gameObject, destionation, Quaternion.identity);
                await UniTask.Delay(1000, false, PlayerLoopTiming.Update,
                    _attackCancellationTokenSource.Token);

                // Warps the nav agent on this side, then sends the new position through the
                // network transform's teleport RPC.
                NavMeshAgent.Warp(destionation);
                _networkTransformBase.RpcTeleport(destionation);
            }
        }
    }
}
