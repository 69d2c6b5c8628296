using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// A pause used as a skill: the boss stands idle for _waitTime seconds, then the skill ends. A merged
/// boss uses it once to wait before it starts attacking.
/// </summary>
public class BossSkillDoNoting : BossSkillHolder
{
    [SerializeField] private float _waitTime = 1f;

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        BossMove.StopMove();
        await UniTask.WaitForSeconds(_waitTime, cancellationToken: cancellationToken);
        StopSkill();
    }
}
