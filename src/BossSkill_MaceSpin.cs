/*
 * Runs the boss's spin attack as a flattened circular sweep that hits players. Skill starts the
 * spin animation, and GoSkill subscribes SetSkillLength to the boss's length events.
 * SetSkillLength starts WaitOnAttack, which shows a warning for the wind-up, then runs
 * SpinAttackTask twice: a half turn, then a faster 1.65-turn throw. Halfway through the throw,
 * held items are released on the server. The sweep and the release share _attackedEntities,
 * _knockBackDirection and _curRotateAngle. StopSkill cancels the sweep and restores the attack
 * center and animation speed.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using CyvaVan.Data;
using Mirror;
using UnityEngine;

public class BossSkill_MaceSpin : BossSkillHolder
{
    public override bool IsAttackable => _moldyBoss.CanSpinAttack && _moldyBoss.HasMaceHead;
    /// <summary>
    /// Vertical squash of the floor ellipse; the default 45° gives |cos 45°| ≈ 0.707.
    /// </summary>
    private float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));
    /// <summary>
    /// A SkillRangeField of -1 means the data's AttackRange is used, shrunk by the target's
    /// vertical offset.
    /// </summary>
    public override float SkillRange => SkillRangeField == -1 ? Data.AttackRange * GoodgoodMagnitude : SkillRangeField * GoodgoodMagnitude;

    /// <summary>
    /// Length of the unit direction to the target after scaling its y by YRatio: 1 for a target
    /// level with the boss, about 0.707 for one straight above at 45°. So the range follows the
    /// ellipse.
    /// </summary>
    public float GoodgoodMagnitude
    {
        get
        {
            if (BossBase.SearchTarget.TargetEntity == null) return 1;
            var dir = BossBase.SearchTarget.TargetEntity.transform.position - BossBase.CurrentEntity.Center.position;
            // Depth is dropped so that only the on-screen direction is measured.
            dir.z = 0;
            dir.Normalize();
            dir.y *= YRatio;
            return dir.magnitude;
        }
    }

    private static readonly int SpinAttackHash = Animator.StringToHash("SpinAttack");
    private static readonly int SpinSpeedHash = Animator.StringToHash("SpinSpeed");
    private static readonly int SpinningHash = Animator.StringToHash("Spinning");

    private MoldyBoss _moldyBoss;
    [SerializeField] private GameObject _groundEffectPrefab;
    /// <summary>
    /// Players already hit in this sweep, each with the sweep angle at its hit, so a player can be
    /// hit again once the sweep moves on.
    /// </summary>
    private List<EntityEndRotate> _attackedEntities = new();
    [SerializeField] private float _floorAngle = 45;
    [SerializeField] private float _speedMultiplier = 1;
    private CancellationTokenSource _spinAttackCancellationTokenSource = new CancellationTokenSource();

    private Vector3 _knockBackDirection;
    /// <summary>
    /// Written each sweep frame so that WaitOnAttack can knock thrown players along the current
    /// swing.
    /// </summary>
    private float _curRotateAngle;

    public override void StopSkill()
    {
        base.StopSkill();
        
        // SpinAttackTask moves the center to this transform, so it is put back on the entity here.
        BossBase.CalculateCenter = CurrentEntity.Center;
        _spinAttackCancellationTokenSource?.Cancel();
        BossAnimator.SetFloat(SpinSpeedHash, 1);
    }
    /// <summary>
    /// Fires when the animation reports its timings; attackTime is the wind-up and length is the
    /// whole attack.
    /// </summary>
    protected override void SetSkillLength(float length, float attackTime, float speedMultiplier)
    {
        base.SetSkillLength(length, attackTime, speedMultiplier);
 
        WaitOnAttack(attackTime, length, speedMultiplier).Forget();
    }

    /// <summary>
    /// Each frame it casts a line from the attack center to a point on the ellipse, which turns
    /// through rotateAngle degrees over length seconds. It stops when time runs out or the token is
    /// canceled.
    /// </summary>
    private async UniTask SpinAttackTask(CancellationToken cancellationToken, float startAngle = 0, float length = 0.3333f * 3, float rotateAngle = 360)
    {
        int spinCount = 0;
        var spinTime = length;
        var startTime = Time.time;
        while (!cancellationToken.IsCancellationRequested)
        {
            await UniTask.Yield(cancellationToken);
            // Elapsed time as a fraction of the sweep; at 1 or above the loop ends.
            var ratio = (Time.time - startTime) / (spinTime);
            if (ratio >= 1) break;

            BossBase.CalculateCenter = transform;
            
            float angle = Mathf.Lerp(0, rotateAngle, ratio);
            
            if (angle / 360f > spinCount)
            {
                spinCount++;
            }
            
            // Example, for the first phase facing left: startAngle 180, rotateAngle 180, ratio 0.5
            // gives 90, plus 105, so 195°. Facing right mirrors it to 180 − 195 = −15°.
            angle += -75 + startAngle;
            // Knockback points 90° behind the swing, along its tangent, and is mirrored the same
            // way.
            float knockbackAngle = angle - 90;
            if (!BossWatch.IsWatchingLeft)
            {
                angle = -angle + 180;
                knockbackAngle = -knockbackAngle + 180;
            }

            var ang = Mathf.Deg2Rad * angle;
            // Point on an ellipse of radius SkillScale/2, with y flattened by YRatio.
            Vector2 nextPos = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang) * YRatio);
            Vector3 knockbackDir = new Vector3(Mathf.Cos(Mathf.Deg2Rad * knockbackAngle), Mathf.Sin(Mathf.Deg2Rad * knockbackAngle) * YRatio, 0);
            nextPos *= SkillScale / 2;
            Debug.DrawLine(BossBase.CalculateCenter.position, BossBase.CalculateCenter.position + (Vector3)nextPos, Color.red);
            _knockBackDirection = knockbackDir;
            _curRotateAngle = angle;
            List<EntityEndRotate> removeList = new();
            // DeltaAngle handles the wrap past 360°. Once the sweep is more than 90° past a
            // player's hit angle, that player can be hit again.
            foreach (var entityRotate in _attackedEntities)
            {
                if (Mathf.Abs(Mathf.DeltaAngle(entityRotate.Rotate, angle)) > 90)
                {
                    removeList.Add(entityRotate);
                }
            }
            // Removal is done after the scan because the list cannot change while it is being
            // enumerated; the struct entries are matched by field values.
            foreach (var entityRotate in removeList)
            {
                _attackedEntities.Remove(entityRotate);
            }
            // Every player-layer collider on the line is returned, not only the first.
            var hits = Physics2D.LinecastAll(BossBase.CalculateCenter.position, BossBase.CalculateCenter.position + (Vector3)nextPos, LayerMask.GetMask("Player"));
            foreach(var col in hits)
            {
                var entity = MonoSingleton<EntityManager>.Instance.GetEntityByCollider(col.collider);
                // The entry is added before the attack so that OnEntityCollision can take it back
                // out on failure.
                if (entity != null && !_attackedEntities.Exists(y => y.Entity == entity))
                {
                    _attackedEntities.Add(new EntityEndRotate()
                    {
                        Entity = entity,
                        Rotate = (angle),
                    });
                    OnEntityCollision(entity, entity.Center.position + knockbackDir);
                }
            }
        }
    }
    /// <summary>
    /// Clearing the hit list at the start keeps hits from the last cast from blocking this one.
    /// </summary>
    private async UniTask WaitOnAttack(float attackTime, float length, float speedMultiplier)
    {
        _attackedEntities.Clear();
        // Ground warning for the wind-up, using the same radius and flattening as the sweep and
        // mirrored when facing right.
        WarningRangeManager.Instance.GetWarningRange(WarningType.CircleLarge, BossBase.CalculateCenter.position, BossBase.CalculateCenter.position, attackTime, SkillScale / 2, true, YRatio, !BossWatch.IsWatchingLeft, 0, CurrentEntity);
        _spinAttackCancellationTokenSource?.Cancel();
        // Any running sweep is canceled and replaced by a token tied to this object's lifetime.
        _spinAttackCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        // These waits use the skill token, so canceling the skill aborts the remaining phases.
        await UniTask.WaitForSeconds(attackTime, cancellationToken: SkillCancellationTokenSource.Token);
        RpcSpawnEffect(BossBase.CalculateCenter.position);
        // First phase: a half turn starting at 180° over the rest of length. For example,
        // attackTime 0.5 and length 1.5 give a 1 s sweep.
        SpinAttackTask(_spinAttackCancellationTokenSource.Token, 180, length - attackTime, 180).Forget();
        await UniTask.WaitForSeconds(length - attackTime, cancellationToken: SkillCancellationTokenSource.Token);
        // Ends the first sweep so that the two sweeps never run at once.
        _spinAttackCancellationTokenSource?.Cancel();
        _spinAttackCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        // The throw takes longer at low speed; a speedMultiplier of 2 halves it.
        var throwTime = 0.73326f / speedMultiplier;
        SpinAttackTask(_spinAttackCancellationTokenSource.Token, 0, throwTime, 360 * 1.65f).Forget();
        await UniTask.WaitForSeconds(throwTime * 0.5f, cancellationToken: SkillCancellationTokenSource.Token);
        // Only the server releases items. A held player is recorded at the current angle so the
        // running sweep skips them for the next 90°, then they are hit along the current tangent.
        if (NetworkServer.active)
        {        
            foreach (var item in _moldyBoss.ItemHolderEntitySpawner.GetHoldingItems())
            {
                item.Drop();
                if (item.isPlayerItem)
                {
                    var player = item.GetComponent<Player>();
                    _attackedEntities.Add(new EntityEndRotate()
                    {
                        Entity = player,
                        Rotate = _curRotateAngle,
                    });
                    AttackTarget(player, player.Center.position + _knockBackDirection);
                }
            }
        }
    }

    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        StopSkill();
    }

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _moldyBoss = bossBase as MoldyBoss;
    }

    /// <summary>
    /// Replaces the skill token, resets cooldown and hit state, and falls back to facing right if
    /// the direction is zero.
    /// </summary>
    public override void GoSkill(Entity target)
    {
        SkillCancellationTokenSource?.Cancel();
        SkillCancellationTokenSource =
            CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        UsingSkill = true;
        Target = target;
        if (Target != null)
            Direction = (BossBase.SearchTarget.TargetEntity.Center.position - BossBase.CurrentEntity.Center.position).normalized;
        if (Direction == Vector2.zero)
            Direction = Vector2.right;
        CurrentCoolTime = 0;
        AttackedEntity.Clear();
        
        // These handlers start the timed attack once the animation reports its lengths.
        BossBase.OnSkillLengthChanged += SetSkillLength;
        BossBase.OnSkillLengthChangedArray += SetSkillLength;
        Skill(SkillCancellationTokenSource.Token).Forget();
    }
    
    /// <summary>
    /// Runs on clients: plays the swing sound and a pooled ground effect at the attack center.
    /// </summary>
    [ClientRpc]
    private void RpcSpawnEffect(Vector2 pos)
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Moldy_Swing,
            Volume = 1,
            MinDistance = 10,
            MaxDistance = 20,
            Position = pos,
            IsRandomPitch = false
        });
        var go = PoolManager.Get(_groundEffectPrefab);
        // The effect is scaled to the full SkillScale, which is twice the sweep radius.
        go.transform.localScale = Vector3.one * SkillScale;
        go.transform.position = pos;
    }

    /// <summary>
    /// In the editor, BossBase is looked up from the parents so that YRatio and the arc can be
    /// drawn before Init.
    /// </summary>
    private void OnDrawGizmos()
    {
        if (BossBase == null && Application.isEditor)
        {
            BossBase = GetComponentInParent<BossBase>();
        }
        Gizmos.color = Color.red;
        GizmosExtensions.DrawWireArc2(transform.position, new Vector3(-1, 0, 0), 180, SkillScaleField / 2, 4, YRatio);
    }

    /// <summary>
    /// Only starts the animation; the hits come from SetSkillLength once the animation reports its
    /// timings.
    /// </summary>
    protected override UniTask Skill(CancellationToken cancellationToken)
    {
        BossBase.CalculateCenter = transform;
        BossAnimator.SetFloat(SpinSpeedHash, _speedMultiplier);
        BossAnimator.SetBool(SpinningHash, true);
        BossAnimator.SetTrigger(SpinAttackHash);
        return UniTask.CompletedTask;
    }

    /// <summary>
    /// A successful hit goes into the base hit set. A failed hit on a player drops its record so
    /// that a later frame can try again.
    /// </summary>
    protected override void OnEntityCollision(Entity target, Vector2 pos)
    {
        if (AttackTarget(target, pos))
        {
            AttackedEntity.Add(target);
        }
        else if (target is Player player)
            _attackedEntities.RemoveAll(x => x.Entity == player);
    }

    private struct EntityEndRotate
    {
        public Entity Entity;
        public float Rotate;
    }
}
