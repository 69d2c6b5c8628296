/*
 * Mirrors an Animator's parameters, trigger resets and layer weights across the network, storing
 * every parameter value as a float in shared parameter objects. Public setters apply a change
 * locally and add it to a per-frame batch. LateUpdate sends that batch either straight to clients
 * from the server or through a command the server relays, and receivers skip changes tagged with
 * their own player id. Before initialization, setters queue their calls and replay them once a
 * snapshot is in place. A pure client first requests the server's parameter snapshot and current
 * state, and only becomes initialized when that reply arrives.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using LitMotion;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

public class CustomNetworkAnimator : NetworkBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    /// <summary>
    /// Which side may originate batched parameter changes: ServerToClient stops a pure client from
    /// sending its batch and makes the host ignore relayed batches.
    /// </summary>
    [SerializeField] SyncDirection changeSyncDirection = SyncDirection.ClientToServer;

    /// <summary>
    /// Cache from parameter hash to the object found in _syncParameters; cleared wherever that
    /// array is replaced, so it never points at objects from an old snapshot.
    /// </summary>
    readonly Dictionary<int, AnimatorParameter> _parameterDictionary = new();
    AnimatorControllerParameter[] _parameters;
    /// <summary>
    /// Current value of each controller parameter, sent whole to joining clients.
    /// </summary>
    AnimatorParameter[] _syncParameters = Array.Empty<AnimatorParameter>();
    bool _isInitialized = false;

    /// <summary>
    /// Trigger sentinels that ChangeValue syncs even when they equal the stored value, so repeated
    /// triggers still reach other clients.
    /// </summary>
    const float TriggerValue = 2f;
    const float TriggerFalseValue = -1f;

    /// <summary>
    /// Setter calls made before initialization, replayed in order by ChangeValueQueue.
    /// </summary>
    readonly Queue<ChangeValueInfo> _changeValueQueue = new();
    /// <summary>
    /// Changes made this frame, sent together and then emptied by LateUpdate.
    /// </summary>
    List<ChangeValueInfo> _changeValueRuntimeQueue = new();

    public Animator Animator { get; private set; }
    public void OnDespawned()
    {
        // Later setter calls queue instead of syncing until the object is initialized again.
        _isInitialized = false;
    }

    public void OnSpawned()
    {
        Animator.Rebind();
    }

    void Awake()
    {
        _parameterDictionary.Clear();
        Animator = GetComponent<Animator>();
        if (!Animator)
        {
            Debug.LogError("Animator component is missing on the GameObject. [" + name + "]");
            return;
        }

        // Keeps the current state and parameter values while the object is disabled, so a pooled
        // or hidden object resumes where it left off.
        Animator.keepAnimatorStateOnDisable = true;
        Animator.writeDefaultValuesOnDisable = false;
    }

    public override void OnStartServer()
    {
        // Builds the default snapshot that WaitForInitialize later sends to joining clients.
        GetDefaultParameters();
        base.OnStartServer();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        // A pure client stays uninitialized, queuing setter calls, until the server's snapshot
        // arrives in WaitForLocalPlayer.
        _isInitialized = false;
        GetDefaultParameters();

        if (!NetworkServer.active)
        {
            // In the Lobby scene the request waits 100 ms, then until the object is active and its
            // Animator is enabled; destroying the object cancels the wait silently.
            if (SceneManager.GetActiveScene().name == "Lobby")
            {
                UniTask.Void(async (CustomNetworkAnimator state) =>
                {
                    try
                    {
                        await UniTask.Delay(100, cancellationToken: destroyCancellationToken);
                        await UniTask.WaitUntil(state,
                            s => s.gameObject.activeInHierarchy && s.Animator.enabled,
                            cancellationToken: destroyCancellationToken);
                        GetSyncParameters();
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }, this);
                return;
            }

            // Command to the server, which answers all clients through SetSyncParameters.
            GetSyncParameters();
        }
        else
        {
            // On a host the local snapshot is authoritative, so initialization is immediate and
            // queued calls replay now.
            _isInitialized = true;
            ChangeValueQueue();
        }
    }

    void ChangeValueQueue()
    {
        // Replay needs the local player id that LateUpdate tags batches with; without a local
        // player the queue is kept for a later call.
        if (!PlayerManager.Local) return;
        while (_changeValueQueue.Count > 0)
        {
            ChangeValueInfo info = _changeValueQueue.Dequeue();
            // ChangeValue records the value and batches it, then SetParameterValue writes it to
            // the Animator, since queued calls never reached the Animator.
            ChangeValue(info.Id, info.Value);
            SetParameterValue(info.Id, info.Value);
        }
    }

    [Command(requiresAuthority = false)]
    void GetSyncParameters()
    {
        // Fire-and-forget, so the command returns at once while the server waits for its own
        // initialization.
        WaitForInitialize().Forget();
    }

    async UniTask WaitForInitialize()
    {
        await UniTask.WaitUntil(() => _isInitialized, cancellationToken: destroyCancellationToken);

        // Sends layer 0's state hash and normalized time with the parameters, so the joiner can
        // jump to the same pose.
        AnimatorStateInfo curAnimatorStateInfo = Animator.GetCurrentAnimatorStateInfo(0);
        SetSyncParameters(_syncParameters, curAnimatorStateInfo.fullPathHash, curAnimatorStateInfo.normalizedTime);
    }

    [ClientRpc]
    void SetSyncParameters(AnimatorParameter[] parameters, int curStateId, float normalizedTime)
    {
        WaitForLocalPlayer(parameters, curStateId, normalizedTime).Forget();
    }

    async UniTask WaitForLocalPlayer(AnimatorParameter[] parameters, int curStateId, float normalizedTime)
    {
        await PlayerManager.WaitForLocalPlayerAsync(destroyCancellationToken);
        
        // The reply reaches every client; ones already initialized ignore it and keep their own
        // values.
        if (_isInitialized)
        {
            return;
        }

        _syncParameters = parameters;
        _parameterDictionary.Clear();

        if (!Animator)
        {
            return;
        }
        
        foreach (AnimatorParameter animatorParameter in _syncParameters)
        {
            // Triggers are cleared rather than copied, so a joining client does not refire a
            // trigger set earlier.
            if (animatorParameter.type == AnimatorControllerParameterType.Trigger)
            {
                animatorParameter.value = 0;
            }

            SaveParameterValue(animatorParameter);
        }

        // Starts layer 0 at the server's state and progress; a normalizedTime of 0.4 puts the
        // joiner 40% into that state.
        Animator.Play(curStateId, 0, normalizedTime);

        _isInitialized = true;

        // Replays setter calls made while waiting, on top of the server's snapshot.
        ChangeValueQueue();
    }

    void GetDefaultParameters()
    {
        if (!Animator)
        {
            return;
        }

        // Replaces the snapshot with controller defaults; the dictionary is cleared because it
        // cached objects from the old array.
        _parameters = new AnimatorControllerParameter[Animator.parameterCount];
        _syncParameters = new AnimatorParameter[Animator.parameterCount];
        _parameterDictionary.Clear();

        for (int i = 0; i < Animator.parameterCount; i++)
        {
            _parameters[i] = Animator.GetParameter(i);
            _syncParameters[i] = new AnimatorParameter
            {
                id = _parameters[i].nameHash,
                type = _parameters[i].type,
                value = GetParameterDefaultValue(_parameters[i]),
            };
        }
    }

    /// <summary>
    /// Encodes defaults as floats: bools as 1 or 0, and triggers as 0; any other type throws.
    /// </summary>
    static float GetParameterDefaultValue(AnimatorControllerParameter parameter) =>
        parameter.type switch
        {
            AnimatorControllerParameterType.Bool => parameter.defaultBool ? 1 : 0,
            AnimatorControllerParameterType.Float => parameter.defaultFloat,
            AnimatorControllerParameterType.Int => parameter.defaultInt,
            AnimatorControllerParameterType.Trigger => 0,
            _ => throw new InvalidOperationException()
        };

    /// <summary>
    /// Checks the cache first, then scans the snapshot linearly and caches a hit. An unknown hash
    /// logs a warning and returns a fresh default object that is not stored.
    /// </summary>
    AnimatorParameter GetParameter(int id)
    {
        if (_parameterDictionary.TryGetValue(id, out AnimatorParameter parameter))
        {
            return parameter;
        }

        foreach (AnimatorParameter syncParameter in _syncParameters)
        {
            if (syncParameter.id != id)
            {
                continue;
            }

            parameter = syncParameter;
            _parameterDictionary.Add(id, parameter);
            return parameter;
        }

        Debug.LogWarning($"Parameter 'Hash {id}' does not exist.");
        return new AnimatorParameter();
    }

    void SetParameterValue(int id, float value)
    {
        var parameter = GetParameter(id);
        // The returned object is shared with the snapshot, so this updates the stored value before
        // applying it.
        parameter.value = value;
        SaveParameterValue(parameter);
    }

    void SaveParameterValue(AnimatorParameter animatorParameter)
    {
        switch (animatorParameter.type)
        {
            case AnimatorControllerParameterType.Bool:
            case AnimatorControllerParameterType.Trigger:
                // Triggers go through SetBool with the same 0.5 threshold as bools: 2 or 1 sets
                // true, and 0 sets false.
                Animator.SetBool(animatorParameter.id, animatorParameter.value > .5f);
                break;
            case AnimatorControllerParameterType.Float:
                Animator.SetFloat(animatorParameter.id, animatorParameter.value);
                break;
            case AnimatorControllerParameterType.Int:
                // Ints are stored as floats and truncated back, so 3.7 becomes 3.
                Animator.SetInteger(animatorParameter.id, (int)animatorParameter.value);
                break;
        }
    }

    void ChangeValue(int id, float value)
    {
        if (!_isInitialized)
            return;

        // Skips syncing unchanged values, so SetFloat with 0.3 twice sends once. Trigger sentinels
        // bypass the check, so SetTrigger twice sends twice.
        if (value is not TriggerValue and not TriggerFalseValue && GetParameter(id).value == value)
        {
            return;
        }

        // Writes through the shared object, so later comparisons and getters see the new value.
        GetParameter(id).value = value;

        AddToSyncQueue(id, value);
    }

    void AddToSyncQueue(int id, float value)
    {
        _changeValueRuntimeQueue.Add(new ChangeValueInfo
        {
            Id = id,
            Value = value,
        });
    }

    void LateUpdate()
    {
        // Sends at most one batch per frame; the batch is kept while there is no local player to
        // tag it with.
        if (_changeValueRuntimeQueue.Count == 0)
            return;

        if (!PlayerManager.Local) return;
        if (changeSyncDirection == SyncDirection.ServerToClient && isServer)
        {
            // The server sends straight to clients, tagged with the local player id so its own
            // client copy ignores the echo.
            RpcSetParameterValue(_changeValueRuntimeQueue, PlayerManager.Local.PlayerId);
        }
        else if (isServer)
        {
            RpcSetParameterValue(_changeValueRuntimeQueue, PlayerManager.Local.PlayerId);
        }
        else if (isClient && NetworkClient.active && changeSyncDirection != SyncDirection.ServerToClient)
        {
            // A pure client sends through the server only if the sync direction allows it;
            // otherwise the batch is dropped at the Clear below.
            CmdChangeValue(_changeValueRuntimeQueue);
        }

        // Cleared whether or not anything was sent, so each change leaves at most once.
        _changeValueRuntimeQueue.Clear();
    }

    struct ChangeValueInfo
    {
        public int Id;
        public float Value;
    }

    [Command(requiresAuthority = false)]
    void CmdChangeValue(List<ChangeValueInfo> data, NetworkConnectionToClient sender = null)
    {
        if (sender is null) return;
        // Tags the relay with the sender's player id, so that client ignores its own change.
        var player = PlayerManager.GetPlayerFromConnection(sender);
        if (!player) return;
        RpcSetParameterValue(data, player.PlayerId);
    }

    [ClientRpc]
    void RpcSetParameterValue(List<ChangeValueInfo> data, int playerId)
    {
        // Uninitialized clients ignore batches; their values come from the server snapshot
        // instead.
        if (!_isInitialized)
            return;
        // Drops the caller's own changes, which it already applied locally.
        if (playerId == PlayerManager.Local.PlayerId) return;

        if (changeSyncDirection == SyncDirection.ServerToClient && isServer)
            return;

        foreach (ChangeValueInfo changeValueInfo in data)
        {
            int id = changeValueInfo.Id;
            float value = changeValueInfo.Value;
            // Writes the stored value and the Animator without batching, so received changes are
            // not sent back out.
            SetParameterValue(id, value);
        }
    }

    public void SetTrigger(int id)
    {
        if (!_isInitialized)
        {
            // Queued as 1 rather than the trigger sentinel, so on replay it passes through
            // ChangeValue's equality check like a bool.
            _changeValueQueue.Enqueue(new ChangeValueInfo
            {
                Id = id,
                Value = 1,
            });
            return;
        }

        // The local Animator fires a real trigger; the sentinel 2 is what gets stored and sent.
        Animator.SetTrigger(id);
        ChangeValue(id, TriggerValue);
    }

    public void SetBool(int id, bool value)
    {
        float floatValue = value ? 1 : 0;
        if (!_isInitialized)
        {
            _changeValueQueue.Enqueue(new ChangeValueInfo
            {
                Id = id,
                Value = floatValue,
            });
            return;
        }

        Animator.SetBool(id, value);
        ChangeValue(id, floatValue);
    }

    public void SetFloat(int id, float value)
    {
        if (!_isInitialized)
        {
            _changeValueQueue.Enqueue(new ChangeValueInfo
            {
                Id = id,
                Value = value,
            });
            return;
        }

        Animator.SetFloat(id, value);
        ChangeValue(id, value);
    }

    /// <summary>
    /// Reads the stored value, not the Animator, so changes made directly on the Animator are not
    /// seen.
    /// </summary>
    public bool GetBool(int hash) =>
        GetParameter(hash).value > .5f;

    public float GetFloat(int hash)
    {
        var value = GetParameter(hash).value;
        // NaN or infinity is logged and replaced by 0.
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            Debug.LogError($"Value '{value}' is not a valid float. Returning 0.");
            return 0f;
        }

        return value;
    }

    public void SetInteger(int id, int value)
    {
        float floatValue = value;
        if (!_isInitialized)
        {
            _changeValueQueue.Enqueue(new ChangeValueInfo
            {
                Id = id,
                Value = floatValue,
            });
            return;
        }

        Animator.SetInteger(id, value);
        ChangeValue(id, floatValue);
    }

    public int GetInteger(int hash) => (int)GetParameter(hash).value;

    public void Rebind()
    {
        if (!_isInitialized)
        {
            return;
        }

        Animator.Rebind();
        GetDefaultParameters();
        // Asks other clients to rebind and reset their snapshots; the local player id makes the
        // caller's own RPC copy skip it.
        Rebind(PlayerManager.Local.PlayerId);
    }

    [Command(requiresAuthority = false)]
    public void Rebind(int playerId) =>
        RpcRebind(playerId);

    [ClientRpc]
    public void RpcRebind(int playerId)
    {
        if (playerId == PlayerManager.Local.PlayerId) return;
        Animator.Rebind();
        GetDefaultParameters();
    }

    public void ResetTrigger(int id)
    {
        if (!_isInitialized)
        {
            return;
        }
        
        Animator.ResetTrigger(id);
        // The server sends straight to clients, and a client goes through a command the server
        // relays. Both carry the local player id so the caller skips its echo.
        if (NetworkServer.active)
        {
            RpcResetTrigger(id, PlayerManager.Local.PlayerId);
        }
        else if (NetworkClient.active)
        {
            CmdResetTrigger(id, PlayerManager.Local.PlayerId);
        }
    }

    [Command(requiresAuthority = false)]
    public void CmdResetTrigger(int id, int playerId) =>
        RpcResetTrigger(id, playerId);

    [ClientRpc]
    public void RpcResetTrigger(int id, int playerId)
    {
        if (!_isInitialized)
        {
            return;
        }
        if (playerId == PlayerManager.Local.PlayerId) return;
        Animator.ResetTrigger(id);
    }

    public void ChangeAnimatorController(RuntimeAnimatorController controller)
    {
        Animator.runtimeAnimatorController = controller;
    }

    public void SetLayerWeight(int layerIndex, float weight)
    {
        if(!_isInitialized)
        {
            return;
        }

        Animator.SetLayerWeight(layerIndex, weight);

        // Layer weights are sent immediately on every call, not batched or deduplicated like
        // parameters.
        if(isServer)
        {
            RpcSetLayerWeight(layerIndex, weight, PlayerManager.Local.PlayerId);
        }
        else
        {
            CmdSetLayerWeight(layerIndex, weight, PlayerManager.Local.PlayerId);
        }
    }

    [Command(requiresAuthority = false)]
    void CmdSetLayerWeight(int layerIndex, float weight, int id) =>
        RpcSetLayerWeight(layerIndex, weight, id);

    [ClientRpc]
    void RpcSetLayerWeight(int layerIndex, float weight, int id)
    {
        if (id == PlayerManager.Local.PlayerId) return;
        Animator.SetLayerWeight(layerIndex, weight);
    }

    /// <summary>
    /// Eases the stored float from its current value to endValue, calling SetFloat once per frame
    /// so each step is batched and synced. With duration 0.5 and 0.1 s frames, that gives five
    /// steps at raw progress 0.2 to 1.0 before easing. A duration of 0 or less changes nothing.
    /// </summary>
    public async UniTask  DoSetFloat(int hash, float endValue, float duration, Ease ease = Ease.InOutSine)
    {
        float startValue = GetFloat(hash);
        float time = 0f;
        while (time < duration)
        {
            time += Time.deltaTime;
            float percent = time / duration;
            percent = LitMotion.EaseUtility.Evaluate(percent, ease);
            SetFloat(hash, Mathf.Lerp(startValue, endValue, percent));
            await UniTask.Yield();
        }
    }
    
    /// <summary>
    /// Moves a layer weight linearly once per frame until duration elapses or the token is
    /// cancelled; each step sends a network message through SetLayerWeight.
    /// </summary>
    public async UniTask DoSetLayerWeight(int layerIndex, float endValue, float duration, System.Threading.CancellationToken cancellationToken)
    {
        float startValue = Animator.GetLayerWeight(layerIndex);
        float time = 0f;
        while (time < duration && !cancellationToken.IsCancellationRequested)
        {
            time += Time.deltaTime;
            SetLayerWeight(layerIndex, Mathf.Lerp(startValue, endValue, time / duration));
            await UniTask.Yield(cancellationToken);
        }
    }
}
