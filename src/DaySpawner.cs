/*
 * Server-only driver that waits for all players and the local player, then runs a Day spawn pass
 * and reruns SpawnAsync on every DayCycleManager status change until destroyed.
 */
using Cysharp.Threading.Tasks;

public class DaySpawner : BaseItemSpawner
{
    public override async void OnStartClient()
    {
        base.OnStartClient();
        if (!isServer)
        {
            return;
        }

        try
        {
            // Both waits are tied to destroyCancellationToken, so if the object is destroyed
            // first, no subscription is made.
            await PlayerManager.WaitForAllPlayersAsync(destroyCancellationToken);
            await PlayerManager.WaitForLocalPlayerAsync(destroyCancellationToken);
            // Subscribing before the first pass means a cycle change during the Day pass starts a
            // second, overlapping pass.
            NetworkSingleton<DayCycleManager>.Instance.OnStatusChanged += OnStatusChanged;
            SpawnAsync(DayCycleType.Day).Forget();
        }
        catch (System.OperationCanceledException)
        {
            // Ignore if the object is destroyed before the players are fully synchronized.
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (!isServer)
        {
            return;
        }

        NetworkSingleton<DayCycleManager>.Instance.OnStatusChanged -= OnStatusChanged;
    }

    private void OnStatusChanged(DayCycleType cycleType)
    {
        SpawnAsync(cycleType).Forget();
    }
}
