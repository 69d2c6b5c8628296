/*
 * Runs a rank-reveal slot presentation over the network. Play hands the chosen rank to its caller
 * right away, then broadcasts the sequence to every client. On each client the latest broadcast
 * replaces any run in progress and drives the inherited PlayAsync and then ExitAsync with this
 * component's sprites.
 */
using Ami.Extension;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;

public class RankSlotMachine : SlotMachinePresenter
{
    [SerializeField] private Sprite[] sprites;

    /// <summary>
    /// Token for the run in progress on this client. It is replaced on every RpcPlay, so a new
    /// broadcast cancels the old animation.
    /// </summary>
    private System.Threading.CancellationTokenSource _cts;

    [Server]
    public void Play(Data.Rank[] rankSequence, int resultRankIndex, System.Action<Data.Rank> onComplete = null)
    {
        // The callback fires with the result rank before any client has started animating, so it
        // cannot rely on the presentation having finished.
        onComplete?.Invoke(rankSequence[resultRankIndex]);
        RpcPlay(rankSequence, resultRankIndex);
    }

    [ClientRpc]
    private void RpcPlay(Data.Rank[] rankSequence, int resultRankIndex)
    {
        // The old source is cancelled and disposed first. The new one is linked to
        // destroyCancellationToken, so destroying the object also stops the run.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        RunAsync(rankSequence, resultRankIndex, _cts.Token).Forget();
    }

    private async UniTaskVoid RunAsync(Data.Rank[] rankSequence, int resultRankIndex, System.Threading.CancellationToken token)
    {
        try
        {
            // A null ResultText makes PlayAsync and ExitAsync skip the amount text. The shown
            // sprite follows the result rank, e.g. Epic shows sprites[1].
            var data = new PresentationData
            {
                RankSequence = rankSequence,
                ResultRankIndex = resultRankIndex,
                ItemSprites = sprites,
                ResultItemIndex = RankToSpriteIndex(rankSequence[resultRankIndex]),
                ResultText = null
            };

            await PlayAsync(data, token);
            await ExitAsync(token);
        }
        catch (System.OperationCanceledException)
        {

        }
    }

    /// <summary>
    /// 배열의 0~2번 인덱스에 Common, Epic, Legendary 스프라이트를 고정 배치한다고 가정.
    /// 배열 구성이 바뀌면 이 매핑을 수정해야 한다.
    /// </summary>
    private static int RankToSpriteIndex(Data.Rank rank) => rank switch
    {
        Data.Rank.Common => 0,
        Data.Rank.Epic => 1,
        Data.Rank.Legendary => 2,
        _ => 0
    };
}
