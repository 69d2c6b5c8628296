/*
 * Registers this object's type with CommandInterpreter for command handling once the interpreter
 * exists.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;

public class TestObjectBehaviour : MonoBehaviour
{
    [System.Serializable]
    public class MonsterPrefab
    {
        public KeyCode keyCode;

        public GameObject prefab;
    }

    [SerializeField] private MonsterPrefab[] monsterPrefabs;
    [SerializeField] private int entityCount;
    [SerializeField] private float spawnDelay;
    [SerializeField] private TextType _textType;
    private float _currentSpawnDelay;

    #region 유니티 메시지 함수

    private void Awake()
    {
        _currentSpawnDelay = spawnDelay;
        InitializeAsync().Forget();
    }

    private async UniTask InitializeAsync()
    {
        // Polls each frame until the singleton instance appears, so the order in which the two
        // objects wake does not matter.
        await UniTask.WaitUntil(() => CommandInterpreter.Instance != null);
        CommandInterpreter.Instance.InitializeCommandHandlers(this.GetType());
    }
    #endregion
}
