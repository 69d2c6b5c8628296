/*
 * A networked field that strikes lightning about every 300 ms at a random living entity within 3
 * units, once Initialize gives it an owner and a lifetime. The loop runs as a UniTask whose token
 * is linked to the object's destroy token. OnDisable cancels and disposes that token and
 * reinitializes the visual effect, so a reused instance starts from a fresh effect. Late in the
 * lifetime the effect's Rate falls from 40. At the end the server releases the object to the
 * network pool.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using Data;
using Helpers;
using CyvaVan.Data;
using Mirror;
using UnityEngine;
using UnityEngine.VFX;
using ZLinq;
using Random = UnityEngine.Random;

public class LightningField : NetworkBehaviour
{
    /// <summary>
    /// Property id looked up once and shared by all instances, so the loop does not hash the name
    /// "Rate" every tick.
    /// </summary>
    private static readonly int RateHash = Shader.PropertyToID("Rate");

    private LivingEntity _currentEntity;
    private CancellationTokenSource _cancellationTokenSource;

    [SerializeField] private VisualEffect _visualEffect;

    private void OnDisable()
    {
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;

        _visualEffect.Reinit();
    }

    public void Initialize(LivingEntity entity, float holdingTime)
    {
        _currentEntity = entity;
        // Linked to destroyCancellationToken, so the loop also stops if the object is destroyed
        // without being disabled first.
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        LoopAsync(holdingTime, _cancellationTokenSource).Forget();
    }


    private  async   UniTask LoopAsync(float holdingTime, CancellationTokenSource cancellationTokenSource)
    {
        if (_visualEffect.HasInt(RateHash))
            _visualEffect.SetInt(RateHash, 40);

        var startTime = Time.time;
        while (!cancellationTokenSource.IsCancellationRequested)
        {
            float t = (Time.time - startTime) / holdingTime;
            if (1 <= t)
            {
                if (NetworkServer.active)
                    NetworkPoolManager.Release(gameObject);

                break;
            }

            if (0.7f <= t)
            {
                // The fade starts at t = 0.7 and spans 0.25 of the lifetime. At t = 0.85, t2 is
                // 0.6 and the rate is 16.
                float t2 = (t - 0.7f) / 0.25f;
                float rate = 40f * (1f - t2);
                if (_visualEffect.HasInt(RateHash))
                    _visualEffect.SetInt(RateHash, (int)rate);
            }

            // Candidates must be alive, on a team, not of data id "Entity_Dice_197", and not a
            // potion or explosive item. Entities with no Item pass the last test.
            var entities = EntitySearcher.FindLivingEntitiesInRange(transform.position, EntityType.All, 3.0f)
                .Where(x => !x.IsDead)
                .Where(x => x.Team != TeamType.None)
                .Where(x => x.Data.Id != "Entity_Dice_197")
                .Where(x =>
                {
                    var item = x.GetComponent<Item>();
                    return item == null || (!item.Type.HasAnyFlag(ItemType.Potion) &&
                                            !item.Type.HasAnyFlag(ItemType.Explosive));
                })
                .ToList();

            if (entities.Any())
            {
                var target = entities.RandomPick();
                LightningHelper.SummonLightning(_currentEntity, target, target.CenterPos, 0, 1);
            }

            await UniTask.Delay(300, cancellationToken: cancellationTokenSource.Token);
        }
    }
}
