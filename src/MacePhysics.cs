/*
 * Runs client-side hit detection for a mace swung on a rope. Each frame it reads the velocity of
 * one rope segment. Above a speed threshold it gathers attackable entities around the center of
 * mass and damages each one not hit on the previous frame, scaling the damage by speed. It then
 * sends the Attacking status and shows the trail. Below the threshold it sends Idle and hides the
 * trail. Initialize must supply the player first.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using ZLinq;

public class MacePhysics : MonoBehaviour
{
    /// <summary>
    /// Index of the rope segment whose velocity is used as the mace head speed.
    /// </summary>
    private const int LastMaceIndex = 7;

    /// <summary>
    /// 스크립트 운동 범위(미터 단위)
    /// </summary>
    [SerializeField] private float maceAttackRange = 0.49f;

    [HideInInspector] public FixedEndTransformRopePhysics RopePhysics;
    [SerializeField] private TrailRenderer _trailRenderer;
    [SerializeField] private Transform _centerOfMass;

    private Player _player;
    private readonly List<uint> _attackedTargets = new();

    /// <summary>
    /// Range equals the base range times the largest absolute axis scale times the player's attack
    /// range stat (1 if there is no player); for example 0.49 × 2 × 1.5 = 1.47.
    /// </summary>
    private float ScaledMaceAttackRange
    {
        get
        {
            Vector3 scale = transform.localScale;
            float maxScale = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            float statMultiplier = _player != null ? _player.Stat.AttackRange.Value : 1f;
            return maceAttackRange * maxScale * statMultiplier;
        }
    }

    private void Awake()
    {
        RopePhysics = GetComponent<FixedEndTransformRopePhysics>();
    }

    private void Update()
    {
        if (_player == null)
        {
            return;
        }

        // Hit detection runs only on the client that owns the player.
        if (!_player.isOwned)
        {
            return;
        }

        // RopePhysics는 기본적으로 끝부분의 로컬 기준 속도를 반환함
        // 하지만 LineRenderer UseWorldSpace에의해 LocalSpace는 월드 기준의 포지션을 포지션을 계산됨
        Vector3 endVelocity = RopePhysics.GetSegmentVelocity(LastMaceIndex);
        // A speed of 22 gives 0.4, which attacks and scales damage by 0.4. A speed of 110 gives 2,
        // clamped to full damage. At a speed of 11 or less (0.2 or lower), no attack happens.
        float multiplier = endVelocity.magnitude / 55f;
        bool hasWeighty = multiplier > 0.2f;

        multiplier = Mathf.Clamp(multiplier, 0f, 1f);

        // 트레일 렌더러가 속도에 맞추어 설정되도록
        // 또한 해당 코드는 애니메이션적인 영향도 받으므로 서버에서 실행 불가능함
        if (hasWeighty)
        {
            Entity[] attackTargets = EntityManager.GetAttackTargetsInRange(LocalPlayer.Player.AttackTargets,
                    ScaledMaceAttackRange,
                    (Vector2)_centerOfMass.position,
                    0.64f,
                    false,
                    false,
                    false)
                    .Where(_player.CanAttack)
                    .ToArray();

            _player.Attack.ArcAttack.InvokeOnAttack(attackTargets);

            foreach (Entity target in attackTargets)
            {
                // Skips targets hit on the previous frame, so staying in contact does not deal
                // damage every frame.
                if (_attackedTargets.Contains(target.netId)) continue;

                AttackEvent attackEvent = _player.Attack.PlayerWeapon?.GetAttackEvent().Build();
                if (attackEvent == null) continue;

                attackEvent.damage *= multiplier;
                attackEvent.direction = (target.transform.position - _centerOfMass.position).normalized;

                if (target is IDamageTaker damageTaker)
                {
                    damageTaker.TakeDamage(attackEvent);
                }

                MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
                {
                    SoundEnum = SoundEnum.Punch,
                    Volume = 1,
                    MinDistance = 0.5f,
                    Position = _centerOfMass.position
                });
            }

            // The list is replaced rather than added to, so a target that leaves range for one
            // frame can be hit again.
            _attackedTargets.Clear();
            _attackedTargets.AddRange(attackTargets.Select(x => x.netId));

            _player.PlayerController.PlayerAttack.ArcAttack.CmdSetAttackStatus(AttackStatus.Attacking);

            _trailRenderer.time = 0.15f;
        }
        else
        {
            _player.PlayerController.PlayerAttack.ArcAttack.CmdSetAttackStatus(AttackStatus.Idle);

            _trailRenderer.time = 0;
        }
    }

    private void OnEnable()
    {
        _trailRenderer.time = 0;
        _trailRenderer.Clear();
        // Clears again after LastUpdate to drop trail points left over from the enabling frame.
        ResetTrail().Forget();
    }

    private void OnDisable()
    {
        _trailRenderer.time = 0;
        _trailRenderer.Clear();
    }

    public void Initialize(Player player)
    {
        _player = player;
        _trailRenderer.time = 0;
        _trailRenderer.Clear();
    }

    private void OnDrawGizmosSelected()
    {
        Vector3 pos = _centerOfMass != null ? _centerOfMass.position : transform.position;
        float range = ScaledMaceAttackRange;
        if (range <= 0f) return;

        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(pos, range);
    }

    private async UniTask ResetTrail()
    {
        await UniTask.Yield(PlayerLoopTiming.LastUpdate);
        _trailRenderer.Clear();
    }
}
