/*
 * Pooled holder that links a generator and a water pump, both spawned through network map
 * elements, to a battery boss fight. When each element reports its spawned object, the holder
 * caches that object's consent or plug behaviour and subscribes to its events. Once both exist,
 * the first create event plugs the plug into the consent. Every unplug then moves both to the next
 * map setting and applies that setting's spring range. OnSpawned resets the connection flag and
 * the setting index for reuse from the pool.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

public class GeneratorHoler : MonoBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    [SerializeField] private Floor.MapNetworkElement _generator;
    [SerializeField] private Floor.MapNetworkElement _waterPump;

    /// <summary>
    /// Starts at -1, so the first unplug selects setting 0.
    /// </summary>
    private int _currentMapIndex = -1;
    
    [SerializeField] private List<MapSettingInfo> _mapSettings = new();
    
    private GameObject _generatorInstance;
    private GameObject _waterPumpInstance;

    public GameObject GeneratorInstance => _generatorInstance;
    public GameObject WaterPumpInstance => _waterPumpInstance;
    
    private BatteryBoss _batteryBoss;

    [HideInInspector]
    public IConsentBehaviour ConsentBehaviour;
    
    [HideInInspector]
    public IPlugBehaviour PlugBehaviour;
    
    private bool _startConnected = false;

    public void SetBatteryBoss(BatteryBoss batteryBoss)
    {
        _batteryBoss = batteryBoss;
        // The water gun is passed to the boss only if the pump has already spawned when this is
        // called.
        if (WaterPumpInstance != null)
        {
            _batteryBoss.BossWaterGun = WaterPumpInstance.GetComponent<BossWaterGun>();
        }
    }

    private void GoNextMapSetting()
    {
        // Skips advancing while the boss is missing, paused or dead.
        if (_batteryBoss == null || _batteryBoss.PauseBoss || _batteryBoss.CurrentEntity.IsDead)
        {
            return;
        }
        
        _currentMapIndex++;
        // Past the end, the index drops to the second-to-last setting, so with 3 settings the
        // sequence is 0, 1, 2, 1, 2, 1 and so on.
        if (_currentMapIndex >= _mapSettings.Count)
        {
            _currentMapIndex = _mapSettings.Count - 2;
        }
        var mapSetting = _mapSettings[_currentMapIndex];
        if (ConsentBehaviour != null)
        {
            ConsentBehaviour.RpcDoMove(mapSetting.ConsentMovePoint.position, mapSetting.MoveDuration);
            if (ConsentBehaviour.Consent != null)
            {
                ConsentBehaviour.Consent.SpringRange = mapSetting.SpringRange;
            }
        }

        if (PlugBehaviour != null)
        {
            PlugBehaviour.RpcDoMove(mapSetting.PlugMovePoint.position, mapSetting.MoveDuration);
            if (PlugBehaviour.Plug != null)
            {
                PlugBehaviour.Plug.SpringRange = mapSetting.SpringRange;
            }
        }
    }
    
    private void Awake()
    {
        _generator.GetNetworkObject += OnGeneratorSpawned;
        _waterPump.GetNetworkObject += OnWaterPumpSpawned;
    }
    
    private void OnGeneratorSpawned(GameObject obj)
    {
        _generatorInstance = obj;
        ConsentBehaviour = _generatorInstance.GetComponent<IConsentBehaviour>();
        // Removing before adding keeps a single subscription if the same object is reported more
        // than once.
        ConsentBehaviour.OnUnPlugEvent -= GoNextMapSetting;
        ConsentBehaviour.OnUnPlugEvent += GoNextMapSetting;
        ConsentBehaviour.OnCreateConsentPlugEvent -= Connect;
        ConsentBehaviour.OnCreateConsentPlugEvent += Connect;
    }
    
    private void OnWaterPumpSpawned(GameObject obj)
    {
        _waterPumpInstance = obj;
        PlugBehaviour = _waterPumpInstance.GetComponent<IPlugBehaviour>();
        PlugBehaviour.OnCreateConsentPlugEvent -= Connect;
        PlugBehaviour.OnCreateConsentPlugEvent += Connect;
    }
    
    private void Connect()
    {
        // The connection happens once per pool spawn; whichever create event first finds both
        // behaviours and their parts performs it.
        if (_startConnected)
        {
            return;
        }

        if (ConsentBehaviour != null && PlugBehaviour != null && ConsentBehaviour.Consent != null && PlugBehaviour.Plug != null)
        {
            _startConnected = true;
            ConsentBehaviour.Consent.PlugIn(PlugBehaviour.Plug, ConsentBehaviour.Consent);
        }
    }

    /// <summary>
    /// Resets the state so a reused holder connects again and restarts at the first setting.
    /// </summary>
    public void OnSpawned()
    {
        _startConnected = false;
        _currentMapIndex = -1;
    }
    
    public void OnDespawned()
    {
    }

    [Serializable]
    private struct MapSettingInfo
    {
        public Transform ConsentMovePoint;
        public Transform PlugMovePoint;
        public float SpringRange;
        public float MoveDuration;
    }
}
