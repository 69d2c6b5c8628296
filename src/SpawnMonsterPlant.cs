/*
 * Base for grass that creates monsters asynchronously and returns the entities it spawned.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;

public abstract class SpawnMonsterPlant : Grass
{
    public abstract UniTask<List<LivingEntity>> CreateMonster();
}
