using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine.SceneManagement;

/// <summary>
/// Loads scenes outside the network's own scene changes, e.g. back to the menu after leaving a room.
/// Lobby, GameMerge and Tutorial are the scenes players play in; only the lobby takes new players.
/// </summary>
public static class SceneLoader
{
    public static bool IsLoading { get; private set; }

    public static bool IsPlayerScene => SceneManager.GetActiveScene().name is "Lobby" or "GameMerge" or "Tutorial";

    public static bool IsNewPlayerCanJoin => SceneManager.GetActiveScene().name == "Lobby";

    /// <summary>With stopNetwork, a running host or client is stopped before the load.</summary>
    public static void LoadScene(string sceneName, bool stopNetwork) => LoadSceneAsync(sceneName, stopNetwork).Forget();

    private static async UniTaskVoid LoadSceneAsync(string sceneName, bool stopNetwork)
    {
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            if (stopNetwork && NetworkManager.singleton)
            {
                if (NetworkServer.active) NetworkManager.singleton.StopHost();
                else if (NetworkClient.active) NetworkManager.singleton.StopClient();
            }

            var operation = SceneManager.LoadSceneAsync(sceneName);
            await UniTask.WaitUntil(() => operation.isDone);
        }
        finally
        {
            IsLoading = false;
        }
    }
}
