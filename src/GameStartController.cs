/*
 * Waits for the lobby manager, then listens for every player becoming ready. On that event it
 * restarts a five-second countdown that shakes this object, closes the Steam lobby and shows the
 * remaining seconds. When the countdown ends without being cancelled, the server starts the game.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using jalroRio.Util;
using Mirror;
using UnityEngine;

// 방 시작 전 준비 상태에서 화면에 텍스트를 보여주는 컨트롤러입니다.
public class GameStartController : NetworkBehaviour
{
    private CancellationTokenSource _cancellationTokenSource;
    private LanguageText _languageText;

    private void Awake()
    {
        _languageText = GetComponent<LanguageText>();
        // Joining stays open until a countdown begins.
        LobbyAuthenticator.IsCanJoin = true;
    }

    private async void Start()
    {
        await UniTask.WaitUntil(() => NetworkSingleton<LobbyManager>.IsExist);
        // 이벤트를 구독 후 구독된 이벤트가 몇 개면 중복 실행될 수 있으므로 선 언구독해주어 중복 구독이 되지 않도록 합니다
        NetworkSingleton<LobbyManager>.Instance.OnAllPlayerReady -= OnAllPlayerReady;
        NetworkSingleton<LobbyManager>.Instance.OnAllPlayerReady += OnAllPlayerReady;
        ClearText();
    }

    // 모든 플레이어가 레디 상태일 때 호출된다
    private void OnAllPlayerReady()
    {
        // Cancels any countdown already running, so a repeated ready event restarts the timer
        // instead of running two; the new source is linked to destroyCancellationToken, so
        // destroying this object also ends the countdown.
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        // The shake loops forever; SetTarget(this) lets the DOTween.Kill(this) after the countdown
        // stop it.
        transform.DOShakePosition(5.0f, 3f, 25, 90f).SetLoops(-1).SetTarget(this).SetLink(gameObject);
        if (PlayerManager.RoomPlayerCount >= 5)
        {
            Steam.Achievements.ACH_Assemble.Unlock();
        }

        StartGameCountDown(_cancellationTokenSource.Token).Forget();

    }
    // 카운트 다운 타이머 내부에서 다시 네트워크 매니저의 이벤트를 호출되게 한다
    private async UniTask StartGameCountDown(CancellationToken token)
    {
        LobbyAuthenticator.IsCanJoin = false;
        ClearText();
        var lobby = Steam.SteamManager.Instance.LobbyService.CurrentLobby;
        if (lobby != null)
        {
            lobby.IsGameStarted = true;
            lobby.MakePrivate();
            lobby.SetJoinable(false);
        }

        float timer = 5f;
        // Shows whole seconds by truncation and turns red below 3: at 2.99 the text reads 2 in
        // red.
        while (timer > 0f && !token.IsCancellationRequested)
        {
            timer -= Time.deltaTime;
            UpdateText(timer);
            await UniTask.Yield(token);
        }
        DOTween.Kill(this);
        // A cancelled countdown stops here, after the shake is killed, so StartGame is not
        // reached.
        token.ThrowIfCancellationRequested();

        // Clients run the same countdown for display; only the server starts the game.
        if (NetworkServer.active)
        {
            NetworkSingleton<LobbyManager>.Instance.StartGame();
        }
    }

    private void ClearText()
    {
        _languageText.Target.enabled = false;
    }

    private void UpdateText(float value)
    {
        _languageText.Target.enabled = true;
        _languageText.TextColor = value < 3f ? Color.red : Color.white;
        _languageText.SetParam($"{(int)value}");
    }

    void OnDestroy()
    {
        _cancellationTokenSource?.Cancel();
        if (!NetworkSingleton<LobbyManager>.IsExist)
            return;
        NetworkSingleton<LobbyManager>.Instance.OnAllPlayerReady -= OnAllPlayerReady;
    }
}
