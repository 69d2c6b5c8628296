/*
 * Base for firing patterns: ExecutePattern shoots at the positions, then raises OnAttackEnd.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;

[Serializable]
public abstract class ScatterPatternBase
{
    public Action OnAttackEnd;
    public abstract UniTask ExecutePattern(IScatterSkill skill, List<Vector2> positions);
}
