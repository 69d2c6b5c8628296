/*
 * On server apply, starts a loop that every Duration seconds picks a random living player other
 * than the last pick and passes that player to AddEffect. The loop's token is linked to this
 * object's destruction, and applying again cancels the earlier loop first.
 */
using Cysharp.Threading.Tasks;
using System.Linq;
using System.Threading;
using UnityEngine;
using ZLinq;

public abstract class EffectRandomPlayerBadge : Badge
{
    protected CancellationTokenSource cancellationTokenSource;
    protected Player PreviousPlayer;
    protected abstract float Duration { get; }

    protected abstract void AddEffect(Player player);

    protected override void OnCmdApply()
    {
        cancellationTokenSource?.Cancel();
        cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        AddEffectTask(cancellationTokenSource).Forget();
    }

    private async UniTask AddEffectTask(CancellationTokenSource cancellationTokenSource)
    {
        while (!cancellationTokenSource.IsCancellationRequested)
        {
            var player = FindRandomPlayer();
            if(player != null)
            {
                AddEffect(player);
                PreviousPlayer = player;
            }

            // Duration is in seconds, so 1.5 becomes 1500 ms; cancelling during the wait ends the
            // loop from inside the delay.
            await UniTask.Delay((int)(Duration * 1000), cancellationToken: cancellationTokenSource.Token);
        }
    }


    protected virtual Player FindRandomPlayer()
    {
        var players = PlayerManager.Players.AsValueEnumerable().Where(PlayerCondtion).ToArray();
        // When no player qualifies, such as a single living player who was also the last pick, any
        // available player may be chosen.
        if (players.Length == 0)
            return PlayerManager.GetAvailablePlayers().RandomPick();
        var index = UnityEngine.Random.Range(0, players.Length);
        return players[index].Player;
    }

    protected virtual bool PlayerCondtion(PlayerObjectController playerObjectController)
    {
        var player = playerObjectController.Player;
        if (player.IsDead)
            return false;

        if (PreviousPlayer == null)
            return true;
        if (player != PreviousPlayer)
            return true;

        return false;
    }
}
