using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// Server-side counter of flag-combined visual states, with a record of which source added each
/// one. Clients receive only the combined mask and switch the matching objects on and off.
/// </summary>
public class VisualController : NetworkBehaviour
{
    [Serializable]
    public struct VisualData
    {
        public GameObject[] VisualObjects;
        public VisualState VisualState;
        public VisualObject VisualObject;
        public bool IsCanDuplicate;
    }

    /// <summary>
    /// List order sets priority: ClientUpdateVisualState walks from the end, so later entries win
    /// among the non-duplicable ones.
    /// </summary>
    [Header("아래쪽에있는게 우선순위 높음")]
    public List<VisualData> _visualObjects = new List<VisualData>();
    
    private VisualState _currentVisualState;
    private Dictionary<VisualState, int> _visualStateCounts = new Dictionary<VisualState, int>();
    private Dictionary<object, List<VisualState>> _sourceToStates = new Dictionary<object, List<VisualState>>();

    private void Awake()
    {
        foreach (var data in _visualObjects)
        {
            if (data.VisualObject != null)
            {
                // Objects that are inactive in the hierarchy don't get Unity's Awake until they
                // are first activated, so it is run here to set them up beforehand.
                if (!data.VisualObject.gameObject.activeInHierarchy || !data.VisualObject.enabled)
                {
                    data.VisualObject.Awake();
                }
            }
        }
    }

    // 서버에서만 호출되어야 함
    public void AddVisualState(VisualState visualState, object source = null)
    {
        if (!NetworkServer.active)
        {
            return;
        }

        // 이미 같은 source가 같은 상태로 추가했다면 무시
        if (source != null && _sourceToStates.ContainsKey(source) && _sourceToStates[source].Contains(visualState))
        {
            return;
        }

        // 상태별 카운트 증가
        if (!_visualStateCounts.ContainsKey(visualState))
        {
            _visualStateCounts[visualState] = 0;
        }
        _visualStateCounts[visualState]++;

        // source 추적
        if (source != null)
        {
            if (!_sourceToStates.ContainsKey(source))
            {
                _sourceToStates[source] = new List<VisualState>();
            }
            if (!_sourceToStates[source].Contains(visualState))
            {
                _sourceToStates[source].Add(visualState);
            }
        }

        // 이 시각 상태가 이전에 없었을 때만 실제로 추가
        if (_visualStateCounts[visualState] == 1)
        {
            _currentVisualState |= visualState;
            RpcUpdateState((int)_currentVisualState);
        }
    }

    public VisualObject GetVisualObject(VisualState visualState)
    {
        foreach (var data in _visualObjects)
        {
            if (data.VisualState == visualState)
            {
                return data.VisualObject;
            }
        }
        return null;
    }

    // 서버에서만 호출되어야 함
    public void RemoveVisualState(VisualState visualState)
    {
        if (!NetworkServer.active)
        {
            return;
        }

        // 어떤 source가 이 상태를 추가했는지 찾아서 제거
        // This strips the state from one source's list only, matching the single decrement per
        // call; the loop ends right after an emptied source is dropped.
        foreach (var kvp in _sourceToStates)
        {
            if (kvp.Value.Remove(visualState))
            {
                if (kvp.Value.Count == 0)
                {
                    // 빈 source 정리
                    _sourceToStates.Remove(kvp.Key);
                }
                break;
            }
        }

        CountDownState(visualState);
    }

    private void CountDownState(VisualState visualState)
    {
        // 상태별 카운트 감소
        if (_visualStateCounts.ContainsKey(visualState))
        {
            _visualStateCounts[visualState]--;

            // 이 시각 상태를 추가한 source가 모두 없어졌을 때만 실제로 제거
            if (_visualStateCounts[visualState] <= 0)
            {
                _visualStateCounts[visualState] = 0; // 음수 방지
                _currentVisualState &= ~visualState;
                RpcUpdateState((int)_currentVisualState);
            }
        }
    }

    // 서버에서만 호출되어야 함
    public void RemoveBySource(object source)
    {
        if (!NetworkServer.active)
        {
            return;
        }

        if (_sourceToStates.ContainsKey(source))
        {
            foreach (var state in _sourceToStates[source])
            {
                CountDownState(state);
            }
            // The source entry is dropped once each of its states has been counted down.
            _sourceToStates.Remove(source);
        }
    }

    public override void OnStartClient()
    {
        // ClientRpc carries only later changes, so a client that starts late asks the server for
        // the current mask.
        CmdRequestVisualState();
    }

    /// <summary>
    /// requiresAuthority is false so that every client, not just the owner, can request the mask.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdRequestVisualState(NetworkConnectionToClient sender = null)
    {
        TargetRpcSyncVisualState(sender, (int)_currentVisualState);
    }

    [TargetRpc]
    private void TargetRpcSyncVisualState(NetworkConnection _, int state)
    {
        _currentVisualState = (VisualState)state;
        ClientUpdateVisualState(_currentVisualState);
    }

    [ClientRpc]
    void RpcUpdateState(int state)
    {
        _currentVisualState = (VisualState)state;
        ClientUpdateVisualState(_currentVisualState);
    }
    /// <summary>
    /// Rebuilds every visual from the mask: all objects go off first, then the matching ones come
    /// back on.
    /// </summary>
    void ClientUpdateVisualState(VisualState currentVisualState)
    {
        // 모든 오브젝트 비활성화
        foreach (var data in _visualObjects)
        {
            foreach (var obj in data.VisualObjects)
            {
                if (obj != null)
                {
                    obj.SetActive(false);
                }
            }
        }

        // 뒤에서부터 역순으로 순회 (우선순위가 높은 것부터)
        bool isAdded = false;
        for (int i = _visualObjects.Count - 1; i >= 0; i--)
        {
            var data = _visualObjects[i];

            // 현재 상태에 해당 시각 데이터가 포함되어 있는지 확인
            if ((currentVisualState & data.VisualState) == data.VisualState)
            {
                // Duplicable entries always show. Among the rest, only the first match from the
                // end (the highest priority) shows.
                if (data.IsCanDuplicate)
                {
                    ActivateVisualObjects(data.VisualObjects);
                }
                else
                {
                    if (isAdded == false)
                    {
                        ActivateVisualObjects(data.VisualObjects);
                        isAdded = true;
                    }
                }
            }
        }
        
        // Find returns a default struct when there is no Normal entry, so VisualObjects is null
        // and the method returns. Otherwise Normal is shown alongside any other state.
        var normalVisual = _visualObjects.Find(x => x.VisualState == VisualState.Normal);

        if (normalVisual.VisualObjects == null || normalVisual.VisualObjects.Length == 0)
        {
            return;
        }

        ActivateVisualObjects(normalVisual.VisualObjects);
    }

    void ActivateVisualObjects(GameObject[] objects)
    {
        foreach (var obj in objects)
        {
            if (obj != null)
            {
                obj.SetActive(true);
            }
        }
    }

    public bool HasAnyVisualState(VisualState visualState)
    {
        return _currentVisualState.HasAnyFlag(visualState);
    }
}
