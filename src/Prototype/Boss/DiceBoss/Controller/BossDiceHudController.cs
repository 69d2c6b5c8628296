/*
 * Builds the HUD row of target dice for a boss. It takes a container from the pool, rolls one face
 * per die from the seeded generator, and adds each die. It then plays all spawn animations and
 * finishes when every one has completed. Disposing clears the container, returns it to the pool
 * and drops the reference.
 */
using System.Threading.Tasks;
using Battle.Status;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

namespace Prototype.Boss.DiceBoss.Controller
{
  public class BossDiceHudController : NetworkBehaviour, System.IAsyncDisposable
  {
    public DiceHudContainer Container { get; private set; }

    public async UniTask InitializeAsync(
      DiceHudContainer diceHudContainerPrefab,
      DiceHud diceHudPrefab,
      Transform bossUITransform,
      LivingEntity bossEntity,
      uint diceCount,
      int seed
    )
    {
        var container = PoolManager.Get<DiceHudContainer>(diceHudContainerPrefab, bossUITransform);
        Container = container;

        var random = new System.Random(seed);

        var dices = new EntityDice[diceCount];
        for (var i = 0; i < diceCount; ++i)
        {
          // Next excludes its upper bound, so faces fall between 1 and 6; the same seeded
          // generator also drives each spawn animation.
          var face = new DiceFace(random.Next(1, 7));
          var dice = new EntityDice(
            PoolManager.Get(diceHudPrefab, container.transform),
            bossEntity,
            face
          );
          container.AddDice(dice);
          dices[i] = dice;
        }

        container.SetLayoutEnabled(false);
        var targets = container.CalculateTargetPositions();

        var tasks = new UniTask[diceCount];
        for (var i = 0; i < diceCount; ++i)
        {
          // Staggers the starts: four dice begin at 0, 0.12, 0.24 and 0.36 seconds.
          var delay = i * 0.12f;
          tasks[i] = dices[i].PlaySpawnAnimation(targets[i], delay, random);
        }

        await UniTask.WhenAll(tasks);
    }

    public async ValueTask DisposeAsync()
    {
        if (Container != null)
        {
          // Container is set to null afterwards, so a repeated call skips this block.
          await Container.ClearAsync();
          PoolManager.Release(Container);
          Container = null;
        }
      }
  }
}
