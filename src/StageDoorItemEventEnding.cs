/*
 * Moves every player controller up to a target height, shows the demo-over text halfway through
 * the move, then clears each player's ending flag and, on the server only, reports the last wave
 * as ended.
 */
using _02.Scripts.Entity.Item;
using DG.Tweening;
using Scripts.Room;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using UnityEngine.Serialization;

public class StageDoorItemEventEnding : StageDoorItemEvent
{
    private const float MoveTime = 1f;
    [SerializeField]
    private Transform _targetTransform;

    public override void ProductionFunc(int index)
    {
        foreach (var playerController in MapProductionDirector.Instance.GetPlayerControllers)
        {
            playerController.DOMoveY(_targetTransform.position.y, MoveTime).SetEase(Ease.OutQuad);
        }

        // Not awaited; its two half waits add up to MoveTime, so the text appears mid-move and the
        // wrap-up lands as the tweens finish.
        EndDemoAsync(MoveTime).Forget();
    }

    private async UniTask EndDemoAsync(float time)
    {
        await UniTask.WaitForSeconds(time / 2f);
        DemoIsOver.Instance.TextOn();
        await UniTask.WaitForSeconds(time / 2f);

        foreach (var playerController in PlayerManager.Players)
            playerController.Ending = false;
        
        if(NetworkServer.active)
            GameOverHandler.Instance.OnLastWaveEnded();
    }

    protected override void Update()
    {
    }
}
