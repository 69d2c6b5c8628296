/*
 * Boss skill that creates a bomb in the boss's hand and throws it where the target is expected to
 * be. Skill plays the throw trigger, picks a bomb other than the last one, spawns it, picks it up,
 * then turns the boss toward the target every frame. OnAttack throws the bomb and sets the shared
 * _isAttack flag, which ends Skill's loop. StopSkill tosses away any bomb still held.
 */
using Cysharp.Threading.Tasks;
using Data.Items;
using CyvaVan.Data;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.AI;

public class BossSkillSpawnBomb : BossSkillHolder
{
    [SerializeField] private List<Item> _bombs = new();
    private static readonly int ThrowHash = Animator.StringToHash("Throw");

    private MonsterItemHolder _monsterItemHolder;
    private bool _isAttack = false;

    /// <summary>
    /// Index of the last bomb picked, or -1 before the first pick; while -1, every entry can be
    /// drawn.
    /// </summary>
    private int _beforeBombIndex = -1;

    public override bool Weaved()
    {
        return true;
    }

    private void Awake()
    {
        _monsterItemHolder = CurrentEntity.GetComponent<MonsterItemHolder>();
    }

    /// <summary>
    /// A bomb still in hand when the skill ends is thrown 5 units to the boss's right instead of
    /// being kept.
    /// </summary>
    public override void StopSkill()
    {
        if (_monsterItemHolder.ItemHolder.HoldingItem != null && UsingSkill)
            _monsterItemHolder.Throw(BossBase.transform.position + transform.right * 5f);
        base.StopSkill();
    }

    protected override UniTask OnAttack(CancellationToken cancellationToken)
    {
        _isAttack = true;
        
        if (Target != null && !(Target is LivingEntity entity && entity.IsDead))
        {
            Vector2 bossPos = BossBase.transform.position;
            Vector2 targetPos = Target.transform.position;
            // The throw leads the target by its velocity times the flight time, and the lead is
            // capped at AttackRange. Example: a target 10 units away with ThrowSpeed 5 gives sec =
            // 2, so a target moving at 3 units/s is led by 6 units.
            float sec = (targetPos - bossPos).magnitude / _monsterItemHolder.ItemHolder.ThrowSpeed;

            Vector2 velocity = GetTargetVelocity(Target);
            targetPos += Vector2.ClampMagnitude(velocity * sec, Data.AttackRange);
            
            Direction = (targetPos - bossPos).normalized;
        
            BossWatch.SetWatchDir(Direction);
            _monsterItemHolder.Throw(targetPos);
        }
        else
        {
            BossWatch.SetWatchDir(Direction);
            _monsterItemHolder.Throw(BossBase.transform.position + (Vector3)Direction * 5f);
        }
        
        return UniTask.CompletedTask;
    }

    /// <summary>
    /// Uses a Rigidbody2D's velocity first, then a NavMeshAgent's; an entity with neither counts as
    /// standing still.
    /// </summary>
    public Vector2 GetTargetVelocity(Entity entity)
    {
        if (entity == null) return Vector2.zero;

        if (entity.TryGetComponent(out Rigidbody2D rb2d))
            return rb2d.linearVelocity;

        if (entity.TryGetComponent(out NavMeshAgent agent))
            return agent.velocity;

        return Vector2.zero;
    }

    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        
        StopSkill();
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        BossAnimator.SetTrigger(ThrowHash);
        
        // Draws a rank among the entries other than the last pick, then counts down through the
        // list. Example: 3 bombs with previous index 1 gives Range(0, 2); a draw of 1 drops to 0
        // at i = 0, skips i = 1, and reaches -1 at i = 2, so index 2 is picked.
        int random = UnityEngine.Random.Range(0, _bombs.Count - (_beforeBombIndex < 0 ? 0 : 1));
        string targetId = "";
        for (int i = 0; i < _bombs.Count; i++)
        {
            if (i != _beforeBombIndex)
            {
                random--;

                if (random < 0)
                {
                    _beforeBombIndex = i;
                    targetId = _bombs[i].id;
                    break;
                }
            }
        }

        // An empty _bombs list or an entry with an empty id ends the skill here without spawning
        // anything.
        if (string.IsNullOrEmpty(targetId))
        {
            Debug.LogError("Bomb is Empty");
            return;
        }
        
        Item item = Database.Search<Data.Items.Item>(targetId).Spawn(_monsterItemHolder.ItemHolder.HoldParent.position);
        await UniTask.WaitUntil(() => item.gameObject.activeSelf, cancellationToken: SkillCancellationTokenSource.Token);
        _monsterItemHolder.PickUpItem(item);

        // Cleared only after pickup, so only an OnAttack that comes after pickup ends the aiming
        // loop below.
        _isAttack = false;

        while (_isAttack == false && !SkillCancellationTokenSource.Token.IsCancellationRequested)
        {
            if (Target != null)
            {
                Vector2 dir = Target.CenterPos - (Vector2)BossBase.transform.position;
                BossWatch.SetWatchDir(dir);
            }
            await UniTask.DelayFrame(1, cancellationToken: SkillCancellationTokenSource.Token);
        }
    }
}
