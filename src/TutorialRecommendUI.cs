/*
 * Pop-up that recommends the tutorial once a game has started and not every tutorial action is
 * done, listing each action with a check mark. It registers on the UI stack while shown, and
 * closing it scales the panel away and fades the background. GoToTutorial leaves the lobby; then a
 * static scene-loaded handler waits for the menu scene and starts a local host whose online scene
 * is the tutorial.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using LitMotion;
using LitMotion.Extensions;
using Steam;
using TitleMenu.MainMenu;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class TutorialRecommendUI : MonoBehaviour, IManagedUI
{
    [SerializeField] private RectTransform container;
    [SerializeField] private CanvasGroup backgroundFade;
    [SerializeField] private TutorialActionElementUI[] elements;

    private void Start()
    {
        // In either case the panel stays hidden, input passes through the background, and the
        // pop-up does not join the UI stack.
        if (TutorialActionTracker.IsAllCompleted || !GameOverHandler.IsGameStarted)
        {
            container.gameObject.SetActive(false);
            backgroundFade.alpha = 0;
            backgroundFade.blocksRaycasts = false;
            return;
        }

        container.gameObject.SetActive(true);
        backgroundFade.alpha = 0;
        // The background blocks input from the start while it fades in over 0.3 seconds.
        backgroundFade.blocksRaycasts = true;
        backgroundFade.DOFade(1, 0.3f);

        foreach (var element in elements)
        {
            element.SetCompleted(TutorialActionTracker.IsCompleted(element.Action));
        }

        UIStackManager.PushUI(this);
    }

    private void OnDisable()
    {
        UIStackManager.UnregisterUI(this);
        backgroundFade.DOKill();
    }

    public void GoToTutorial()
    {
        // Steam 연결 끊김 이벤트(DisconnectEventHandler)로 초기화 처리 차단
        // — 씬 전환 시 초기화가 실행되면 onlineScene이 리셋되어 Tutorial 이동 불가
        DisconnectEventHandler.IsDisconnectedNormally = true;

        // 비동기 씬 전환이 끝나기 전에 LoadScene()을 호출하면 캡처 씬으로 복원되므로,
        // 튜토리얼 호스트 시작은 메뉴 씬 로드 확인 후 수행
        SceneManager.sceneLoaded += OnMenuSceneLoaded;
        SteamManager.Instance.LobbyService.LeaveLobby();
    }

    private static void OnMenuSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // NewMenu 씬 로드 확인 후 Tutorial 씬으로 호스트 전환
        if (scene.name != "NewMenu")
        {
            return;
        }

        // Unsubscribes on the first menu load so the tutorial host starts only once; since the
        // handler is static, it does not depend on this pop-up surviving the scene change.
        SceneManager.sceneLoaded -= OnMenuSceneLoaded;

        StartTutorialAsync().Forget();
    }

    private static async UniTaskVoid StartTutorialAsync()
    {
        // 메뉴 씬의 NetworkManager 상태(isLoadingScene 등)가 리셋될 때까지 대기
        await UniTask.Yield();
        CustomNetworkManager.Instance.onlineScene = "Tutorial";
        LocalConnection.Instance.SetupLocalTransport();
        CustomNetworkManager.Instance.StartHost();
    }

    public void Close()
    {
        UIStackManager.UnregisterUI(this);
        HideAsync().Forget();
    }

    private async UniTask HideAsync()
    {
        // Unity's null check skips the animation when the container has been destroyed.
        if (!container)
        {
            return;
        }

        backgroundFade.DOKill();
        // The scale to zero and the fade run together, and the panel is only deactivated once both
        // finish.
        await UniTask.WhenAll(
            LMotion.Create(Vector2.one, Vector2.zero, 0.3f)
                .WithEase(LitMotion.Ease.InBack)
                .BindToLocalScaleXY(container)
                .ToUniTask(),
            backgroundFade.DOFade(0, 0.3f).ToUniTask(cancellationToken: destroyCancellationToken)
        );
        container.gameObject.SetActive(false);
        backgroundFade.blocksRaycasts = false;
    }

    Transform IManagedUI.Transform => transform;
    UniTask IManagedUI.Hide() => HideAsync();
    bool IManagedUI.OnCloseRequested() => true;
    void IManagedUI.MoveToFront() => transform.SetAsLastSibling();
    void IManagedUI.OutOfFocus() { }
}
