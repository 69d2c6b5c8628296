/*
 * Switches stage scenery by day: each StageData entry takes over once the day count reaches its
 * stageWave. Clients pick the next stage on start and advance when DayCycleManager raises
 * OnWaveSet. SetNextStage swaps the active prefabs and grass and updates this Map's bounds and the
 * night color. It also updates the world and camera bounds when the current map is the normal map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[SingletonLifeTime(LifeTime.Scene)]
public class StageController : NetworkSingleton<StageController>
{
    [SerializeField] private List<StageData> _stageDatas;

    private Map _map;
    
    
    private StageData _previousStage;
    private StageData _currentStage;
    private StageData _nextStage;
    protected override void Awake()
    {
        base.Awake();
        // The first list entry is the starting stage, whatever its stageWave.
        _currentStage = _stageDatas.First();
        _currentStage.stagePrefab.SetActive(true);
        _map = GetComponentInParent<Map>();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        // First throws if no entry lies beyond the current day.
        _nextStage = _stageDatas.First(x => x.stageWave > NetworkSingleton<DayCycleManager>.Instance.DayCount);
        NetworkSingleton<DayCycleManager>.Instance.OnWaveSet += OnWaveSet;
    }

    private void OnWaveSet(int dayValue)
    {
        if(this._nextStage.stagePrefab != null && this._nextStage.stageWave <= dayValue)
        {
            SetNextStage(dayValue);
        }
    }

    public void RemoveTrees()
    {
        if (_currentStage.grassObject != null)
        {
            _currentStage.grassObject.SetActive(false);
        }
    }

    public void SetNextStage(int stageIndex)
    {
        try
        {
            // Picks the entry with the highest stageWave not above stageIndex: with waves 0, 5 and
            // 10, index 7 selects 5, and the next stage becomes 10.
            var stage = _stageDatas.Where(x => x.stageWave <= stageIndex).OrderByDescending(x => x.stageWave).FirstOrDefault();
            
            _previousStage = _currentStage;
            _currentStage = stage;
            _nextStage = _stageDatas.FirstOrDefault(x => x.stageWave > stageIndex);
            
            if (_previousStage.stagePrefab != null)
                _previousStage.stagePrefab.SetActive(false);
            if (_currentStage.stagePrefab != null)
                _currentStage.stagePrefab.SetActive(true);
            if (_currentStage.grassObject != null)
                _currentStage.grassObject.SetActive(true);
            
            if (MonoSingleton<MapManager>.Instance.MapContainer.GetMapEnum(MonoSingleton<MapManager>.Instance.CurrentMap) == MapContainer.MapEnum.Normal)
            {
                WorldBound.Collider2D = _currentStage.worldBound;
                Define.CinemachineCamera.SetConfiner(_currentStage.cameraBound);
            }
            
            _map.ChangeMapSetting(_currentStage.worldBound, _currentStage.cameraBound);
            NetworkSingleton<DayCycleManager>.Instance.SetNightColor(_currentStage.nightColor);
        }
        catch (Exception)
        {
            // Any failure, such as no stage matching, is logged only when the previous wave is an
            // elite boss wave and is otherwise ignored.
            if (NetworkSingleton<WaveManager>.Instance.GetWaveInfo(stageIndex-1).Type !=
                Data.Waves.WaveType.EliteBoss) return;
            Debug.LogError($"There is no stage data for the given stage index: {stageIndex}");
        }
    }
}
