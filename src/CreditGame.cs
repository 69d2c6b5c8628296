/*
 * Runs the credits minigame. Movement input from the shared Controls singleton goes to
 * endingPlayer, and stigmas are cleared when a StigmaHolder exists. A one-shot async sequence then
 * starts the scroll and the obstacle spawning. The sequence ends on whichever comes first, the
 * scroll finishing or every player dying; it then makes players invincible and stops spawning. On
 * the server, a full wipe hands over to GameOverHandler after a second; in every other case the
 * end timeline plays through ControlTrackHolder.
 */
using Cysharp.Threading.Tasks;
using Mirror;
using Stigma;
using TitleMenu.MainMenu.Credit;
using UnityEngine;
using UnityEngine.InputSystem;

public class CreditGame : NetworkBehaviour
{
    [SerializeField] private EndingPlayer endingPlayer; 
    [SerializeField] private EndingObstacleSpawner obstacleSpawner; 
    [SerializeField] private AutoScroll autoScroll;
    [SerializeField] private Canvas canvas;

    private ControlTrackHolder _controlTrackHolder;
    [SerializeField] private UnityEngine.Playables.PlayableAsset gameEndTimeline;
    
    private void Awake()
    {
        // The same handler takes started, performed and canceled, so releasing the stick also
        // reaches the player, with the value read at cancel time.
        Controls.Instance.Player.Move.started += OnMovePerformed;
        Controls.Instance.Player.Move.performed += OnMovePerformed;
        Controls.Instance.Player.Move.canceled += OnMovePerformed;
        
        _controlTrackHolder = GetComponent<ControlTrackHolder>();
        
        canvas.worldCamera = Define.MainCam;
        
        if (NetworkSingleton<StigmaHolder>.IsExist)
        {
            NetworkSingleton<StigmaHolder>.Instance.RemoveAllStigmas();
        }
        
        StartGameAsync().Forget();
    }

    private void OnDestroy()
    {
        // Removing the three subscriptions that Awake added keeps the long-lived Controls instance
        // from calling into a destroyed component.
        Controls.Instance.Player.Move.started -= OnMovePerformed;
        Controls.Instance.Player.Move.performed -= OnMovePerformed;
        Controls.Instance.Player.Move.canceled -= OnMovePerformed;
    }
    
    private void OnMovePerformed(InputAction.CallbackContext context)
    {
        Vector2 input = context.ReadValue<Vector2>();
        OnMoveInput(input);
    }

    private void OnMoveInput(Vector2 direction)
    {
        endingPlayer.SetMoveInput(direction);
    }
    
    private async UniTask StartGameAsync()
    {
        // Every await here uses destroyCancellationToken, so destroying the object aborts the
        // sequence at whatever step it has reached.
        await UniTask.Yield(destroyCancellationToken);
        
        autoScroll.ResetScroll();
        autoScroll.SetDuration(112);
        autoScroll.Scrolling = true; // auto scroll 시작
        
        obstacleSpawner.StartSpawning(); // 장애물 소환도 시작
        
        // 스크롤 완료 또는 인원 전멸 시 게임 종료 처리
        UniTask waitForDurationFinish = UniTask.WaitUntil(() => autoScroll.IsEnded, cancellationToken: destroyCancellationToken);
        UniTask waitForAllPlayersDead = UniTask.WaitUntil(() => endingPlayer.AllDead, cancellationToken: destroyCancellationToken);
        // WhenAny returns the index of the task that finished first: 0 for the scroll end, 1 for
        // all players dead.
        int finished = await UniTask.WhenAny(waitForDurationFinish, waitForAllPlayersDead);

        endingPlayer.SetPlayerInvincible(true);
        obstacleSpawner.StopSpawning(); // 장애물 소환 종료
        
        // A client takes the else branch for either outcome, so only the server reports the wipe.
        if(finished == 1 && isServer)
        {
            await UniTask.WaitForSeconds(1f, cancellationToken: destroyCancellationToken);
            
            NetworkSingleton<GameOverHandler>.Instance.OnEndingPlayersAllDied().Forget();
        }
        else
        {
            if (_controlTrackHolder != null && gameEndTimeline != null)
            {
                _controlTrackHolder.SetPlayableAsset(gameEndTimeline);
                _controlTrackHolder.Play();
            }
        }
    }
}
