/*
 * Mirrors a RigidBodyMove's movement from the server to clients. On the server, Update compares
 * the component's speed and stopped flag with two synced fields and writes any change through the
 * setters. Their hooks copy the values into the RigidBodyMove on every peer. On a host, when no
 * NetworkTransformBase is present, a loop sends position, velocity and destination every 200 ms.
 * Clients predict where the object now is and, if it is over 0.5 units off in the XY plane, slide
 * it there over 0.2 s.
 */
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

[RequireComponent(typeof(RigidBodyMove))]
public class NetworkRigidBodyMove : NetworkBehaviour {
    private RigidBodyMove _rigidBodyMove;

    [SyncVar(hook = nameof(OnSpeedChanged))]
    private float _speed;
    // The setter Mirror's weaver makes for a [SyncVar]: set the field, run the hook on a change.
    public float Network_speed {
        get => _speed;
        set { if (_speed == value) return; var old = _speed; _speed = value; OnSpeedChanged(old, value); }
    }

    [SyncVar(hook = nameof(OnIsStoppedChanged))]
    private bool _isStopped;
    // The setter Mirror's weaver makes for a [SyncVar]: set the field, run the hook on a change.
    public bool Network_isStopped {
        get => _isStopped;
        set { if (_isStopped == value) return; var old = _isStopped; _isStopped = value; OnIsStoppedChanged(old, value); }
    }

    /// <summary>
    /// Counts smoothing runs. Each MoveSmoothlyAsync takes a new value, and an older run stops as
    /// soon as a newer one has started.
    /// </summary>
    private uint _syncCounter;

    private void Awake() {
        _rigidBodyMove = GetComponent<RigidBodyMove>();
    }

    private void Update() {
        // Clients only follow the synced values; only the server reads the local RigidBodyMove.
        if (!isServer) { return; }
        CheckSpeed();
        CheckIsStopped();
    }

    public override void OnStartClient() {
        // OnStartClient runs on clients, so this test limits the loop to a host, which is both
        // server and client.
        if (!isServer) { return; }

        if (!GetComponent<NetworkTransformBase>()) {
            SyncPosition().Forget();
        }
    }

    private async UniTask SyncPosition() {
        // Ends when the object is destroyed; the cancelled Delay also breaks out of the wait.
        while (!destroyCancellationToken.IsCancellationRequested) {
            if (isServer) {
                RpcSyncPosition(transform.position, _rigidBodyMove.velocity, _rigidBodyMove.destination);
            }
            await UniTask.Delay(200, cancellationToken: destroyCancellationToken);
        }
    }

    [ClientRpc]
    private void RpcSyncPosition(Vector3 position, Vector2 velocity, Vector3 destination) {
        // The host already has the authoritative state and skips its own broadcast.
        if (isServer) { return; }

        // Predicts ahead by the round-trip time, e.g. position (0,0), velocity (2,0), rtt 0.1
        // gives target (0.2,0). The z of position is kept, because the cast velocity has z 0.
        var target = position + (Vector3)(velocity * (float)NetworkTime.rtt);
        // Compares x and y only, so differences in z never trigger a correction.
        if (((Vector2)target - (Vector2)transform.position).magnitude > 0.5f) {
            MoveSmoothlyAsync(target).Forget();
        }

        if (_rigidBodyMove.enabled) {
            _rigidBodyMove.SetDestination(destination);
        }
    }

    private async UniTask MoveSmoothlyAsync(Vector3 position) {
        float time = 0f;
        // The offset is taken once at the start, so the run moves it by that fixed amount even if
        // the object moves meanwhile.
        var diff = transform.position - position;
        var currentCounter = ++_syncCounter;
        while (time < 0.2f && currentCounter == _syncCounter && !destroyCancellationToken.IsCancellationRequested) {
            time += Time.deltaTime;
            // Each frame removes the share dt/0.2 of the offset. With 0.05 s frames, four steps of
            // a quarter each cover it.
            transform.position -= diff * Time.deltaTime / 0.2f;
            await UniTask.Yield(destroyCancellationToken);
        }
    }

    private void OnSpeedChanged(float _, float newValue) {
        _rigidBodyMove.speed = newValue;
    }

    private void OnIsStoppedChanged(bool _, bool newValue) {
        _rigidBodyMove.IsStopped = newValue;
    }

    private void CheckSpeed() {
        var speed = _rigidBodyMove.speed;
        // The 0.01 tolerance keeps tiny float drift from causing a sync on every frame.
        if (Mathf.Abs(_speed - speed) > 0.01f) {
            Network_speed = speed;
        }
    }

    private void CheckIsStopped() {
        // While the component is missing or disabled, the stopped flag keeps its last synced
        // value.
        if (!_rigidBodyMove || !_rigidBodyMove.enabled) { return; }
        var isStopped = _rigidBodyMove.IsStopped;
        if (_isStopped != isStopped) {
            Network_isStopped = isStopped;
        }
    }
}
