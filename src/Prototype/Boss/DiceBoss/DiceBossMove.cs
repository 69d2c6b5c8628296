/*
 * On the server only, makes the dice boss wander. It waits until the boss is alive, not attacking,
 * and in an idle animation state. It then picks a new random target once three seconds have passed
 * or the boss is close to its last target. The boss turns to face the target and moves there
 * linearly, timed by distance over move speed.
 */
using DG.Tweening;
using Mirror;
using UnityEngine;

namespace Prototype.Boss.DiceBoss
{
    public class DiceBossMove : MonoBehaviour
    {
        [SerializeField]
        private DiceBoss boss;

        private float _timer = 0f;
        private Vector2 _targetPosition;

        private void Awake() { }
        private void Update()
        {
            if (!NetworkServer.active)
                return;

            if (boss.CurrentEntity.IsDead || boss.BossStatus == BossStatus.Attack) return;

            int hash = boss.StateEventProxy.GetCurrentNameHash(0);
            bool isSmall = hash == AnimatorHash.LittleIdle;
            bool isNornal = hash == AnimatorHash.Idle && boss.PauseBoss == false;
            bool isIdle = isSmall || isNornal;

            // The timer keeps running while not idle, so after a long non-idle stretch the next
            // idle frame picks a new target at once.
            _timer += Time.deltaTime;
            if (isIdle == false) return;
            // With 2 s elapsed and the boss 1 unit away (squared 1 > 0.1), it keeps its current
            // move.
            if (_timer < 3f && Vector2.SqrMagnitude((Vector2)boss.transform.position - _targetPosition) > 0.1f) return;

            _timer = 0f;
            _targetPosition = WorldBound.GetRandomPosition(3f);

            float speed = boss.CurrentEntity.Stat.MoveSpeed.Value;
            float distance = Vector3.Distance(boss.transform.position, _targetPosition);
            // For example, 6 units at move speed 2 gives a 3 s tween.
            float moveTime = distance / speed;

            boss.BossWatch.SetWatchDir((_targetPosition - (Vector2)boss.transform.position).normalized);
            boss.BossMove.MoveToTarget(_targetPosition, moveTime, Ease.Linear);
        }
    }
}
