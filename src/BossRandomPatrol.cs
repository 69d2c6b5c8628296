using UnityEngine;

public class BossRandomPatrol : BossMove {
    /*
     * 코드 목적 : 보스의 지정되지 않은 랜덤위치로 이동시킨다.
     * 코드 원리 : 이동해야 할 방향을 구한 뒤, 움직일 수 있는지 확인한 뒤 이동한다.
     */

    // 보스별로 정찰 이동(목적지까지 이동) 시간 차이를 주기 위해 의도적으로 Inspector 에서 초기화한다.
    [SerializeField]
    private float _patrolTime = 5f;

    protected override float ChaseRange => BossBase.ChaseRange;

    private Vector2 _destination;

    private const float ChaseSpareTime = 0.2f;
    private float _lastPatrolTime;
    private float _lastChaseTime;
    private bool _prevIsMove;

    protected override void Update() {
        ChaseUpdate();
    }

    public bool IsPatrolTimeOver => Time.time > _lastPatrolTime + _patrolTime;

    public void GenerateNewDestination() {
        _destination = WorldBound.GetRandomPosition();
    }

    protected virtual void WhenMove() {
        _lastPatrolTime = Time.time;
        GenerateNewDestination();
    }
    protected virtual void WhenNotMove() {}

    protected virtual void ChaseUpdate() {
        if (!isServer)return;
        if (SearchTarget.TargetEntity != null) {
            var distance = Vector2.Distance(BossBase.CalculateCenter.position, _destination);
            // 너무 멀어서 추격중
            bool IsFarChase = distance > ChaseRange && CanMove;
            // 공격중이거나 멈춘상태면 true
            bool notChase = BossBase.PauseBoss || BossBase.BossStatus == BossStatus.Attack;
            if (BossBase.BossStatus == BossStatus.Attack) {
                // Attacking pushes the patrol start to float.MaxValue, so IsPatrolTimeOver stays
                // false until the next WhenMove resets it.
                _lastPatrolTime = float.MaxValue;
            }

            bool isMove = CanMove && !notChase;
            // WhenMove and WhenNotMove fire only on a change of state, so a new destination is
            // picked once per start of movement, not every frame.
            if (isMove != _prevIsMove) {
                if (isMove) {
                    WhenMove();
                }
                else {
                    WhenNotMove();
                }
                _prevIsMove = isMove;
            }

            // 멈추면 false
            IsFarChase = IsFarChase && !notChase;
            // 추격중이라면 Destination을 목적지로 돌림
            if (IsFarChase) {
                RigidBodyMove.SetDestination(_destination);
                Vector2 dir = (_destination - (Vector2)BossBase.CalculateCenter.position).normalized;
                BossBase.BossWatch.SetWatchDir(dir, 0f);
                _lastChaseTime = Time.time;
                MovementAnimation?.OnMoveStateChanged(true);

                if (!CanMove) {
                    // When CanMove is false, the chase time is pulled back by ChaseSpareTime, so
                    // the stop branch can run on the very next frame.
                    _lastChaseTime -= ChaseSpareTime;
                }
            }
            // 멈춘상태거나 너무 멀지 않으면. 특정 시간 이후에도 적용
            else if (_lastChaseTime + ChaseSpareTime < Time.time || notChase) {
                MovementAnimation?.OnMoveStateChanged(false);
                RigidBodyMove.SetDestination(transform.position);
            }

            // 다 갔으면 갱신
            if (distance <= ChaseRange) {
                GenerateNewDestination();
                return;
            }
        }
        else {
            MovementAnimation?.OnMoveStateChanged(false);
            RigidBodyMove.SetDestination(transform.position);
        }
    }

    public override bool Weaved() {
        return true;
    }
}
