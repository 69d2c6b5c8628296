/*
 * Base class that gives each NetworkBehaviour subclass one static instance. Awake stores and
 * registers it, and OnDestroy clears it. If nothing is stored yet, Instance searches the scene and
 * throws when none is found. WaitForInitializeAsync lets callers wait until an instance exists.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

public class NetworkSingleton<T> : NetworkBehaviour
    where T : NetworkSingleton<T> {
    private static T _instance;
    public static bool IsExist => _instance != null;

    public static T Instance {
        get {
            if (_instance != null) {
                return _instance;
            }

            _instance = FindFirstObjectByType<T>();
            if (_instance == null) {
                throw new System.Exception($"{typeof(T)} is not exist.");
            }

            return _instance;
        }
    }

    protected virtual void Awake() {
        // A later Awake replaces any instance stored before it.
        _instance = this as T;
        SingletonManager.Register(_instance);
    }

    protected virtual void OnDestroy() {
        _instance = null;
    }

    public static async UniTask WaitForInitializeAsync(CancellationToken cancellationToken = default(CancellationToken)) {
        if (IsExist) {
            return;
        }

        // Checks once per frame until an instance is set or the token is cancelled.
        await UniTask.WaitUntil(() => IsExist, cancellationToken: cancellationToken);
    }
}
